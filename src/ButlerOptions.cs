namespace Solo.Butler.Options;

/// <summary>Настройки подключения к API Butler.</summary>
public sealed class ButlerOptions
{
    /// <summary>Base address of the Butler API that the admin clients call.</summary>
    public Uri ApiHost { get; set; } = null!;
}
