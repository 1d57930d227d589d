namespace Solo.Butler.Common.WellKnown;

/// <summary>Идентификаторы сервисов Solo.</summary>
public enum ServiceIdentifier
{
    Butler
}
