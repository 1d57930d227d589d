/*
 * Adds the OIDC allowlist controls to the system-account screen: a list of allowed employees, an
 * add form and an enable toggle. Each action is a POST to a /site/api/v1/oidcAllowlist route and
 * also appears in AllowlistedActions.
 */
using Solo.Admin.SDK.Builders;

namespace Solo.Butler.Admin;

internal static class OidcAllowlistAdminManifest
{
    /// <summary>
    /// Created entries are matched back by personId. The add form's personId select takes remote
    /// options from oidcAllowlist.people, using description and isAvailable from each result. The
    /// enabled toggle calls setEnabled behind a confirmation, because once enabled an empty list
    /// blocks OpenID Connect sign-in for everyone, while password and Windows sign-in stay
    /// available.
    /// </summary>
    internal static void Configure(CollectionScreenBuilder screen) => screen
        .WithDescription("Когда белый список включён, войти через OpenID Connect могут только сотрудники из списка. Вход по паролю и через Windows доступен как обычно.")
        .WithActions("oidcAllowlist.search", "oidcAllowlist.get", "oidcAllowlist.add", "oidcAllowlist.remove")
        .WithItems("items", "id", "name", "personId", "search")
        .WithCreatedItem("personId")
        .WithToggle("Включено", "enabled", "oidcAllowlist.setEnabled")
        .WithLabels("Добавить", "Удалить", "Удалить сотрудника из белого списка?", "Белый список пуст")
        .AddDetailField("id", "Id", "—")
        .AddDetailField("externalId", "ExternalId", "—")
        .AddDetailField("email", "Email", "—")
        .AddAction("oidcAllowlist.search", "Загрузить белый список", action => action.AsButton().WithTransport("POST", "/site/api/v1/oidcAllowlist/search").WithResponseKind("Json"))
        .AddAction("oidcAllowlist.get", "Открыть", action => action.AsButton().WithTransport("POST", "/site/api/v1/oidcAllowlist/get").WithResponseKind("Json"))
        .AddAction("oidcAllowlist.people", "Найти сотрудника", action => action.AsButton().WithTransport("POST", "/site/api/v1/oidcAllowlist/people").WithResponseKind("Json"))
        .AddAction("oidcAllowlist.add", "Добавить сотрудника", action => action.WithTransport("POST", "/site/api/v1/oidcAllowlist/add").WithResponseKind("Json")
            .WithInlineForm(form => form.WithSubmitLabel("Добавить")
                .AddField("personId", "Select", "Сотрудник", field => field.WithAttention(true).WithPlaceholder("Введите ФИО или почту сотрудника")
                    .WithRemoteOptions("oidcAllowlist.people", "description", "isAvailable"))))
        .AddAction("oidcAllowlist.remove", "Удалить", action => action.AsButton().WithTransport("POST", "/site/api/v1/oidcAllowlist/remove"))
        .AddAction("oidcAllowlist.setEnabled", "Изменить ограничение", action => action.AsButton()
            .WithTransport("POST", "/site/api/v1/oidcAllowlist/setEnabled").WithResponseKind("Json")
            .WithConfirmation("Включить белый список? Войти через OpenID Connect смогут только сотрудники из списка. Если список пуст, такой вход будет недоступен всем."));
}
