/*
 * Builds the admin manifest for the Butler service, and returns it already completed through
 * ValueTask.FromResult. It registers one service entry, and each of its four areas has two parts:
 * a navigation item and a collection screen. Both parts use the same key and the same route
 * string; for example, the "roles" item and the "roles" screen both use "/butler/roles". Two
 * screens get their settings from Configure methods on other types. The system-accounts and roles
 * screens use the private static methods in this class. Every link between screens, actions and
 * sections is made by matching strings, so renaming an identifier means changing every place it
 * appears.
 */
using Solo.Admin.SDK;
using Solo.Admin.SDK.Builders;
using Solo.Admin.SDK.Definitions;

namespace Solo.Butler.Admin;

/// <summary>
/// Provides manifest for Butler service management in admin.
/// </summary>
internal sealed partial class ButlerAdminManifestProvider : IManifestProvider
{
    /// <summary>
    /// Gets manifest.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public ValueTask<AdminManifestDefinition> GetManifestAsync(CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(new ManifestBuilder()
            .AddService(ButlerAdminConstants.ServiceId, "Butler", service => service.WithDescription("Управление Butler")
                .AddNavigationItem("oidcAllowlist", "Белый список OIDC", "oidcAllowlist", "/butler/oidc-allowlist")
                .AddCollectionScreen("oidcAllowlist", "Белый список OIDC", "/butler/oidc-allowlist", OidcAllowlistAdminManifest.Configure)
                .AddNavigationItem("integrationClients", "Интеграционные токены", "integrationClients", "/butler/integration-tokens")
                .AddCollectionScreen("integrationClients", "Интеграционные токены", "/butler/integration-tokens", IntegrationTokenAdminManifest.Configure)
                .AddNavigationItem("systemAccounts", "Системные учётные записи", "systemAccounts", "/butler/system-accounts")
                .AddNavigationItem("roles", "Авторизационные роли", "roles", "/butler/roles")
                .AddCollectionScreen("systemAccounts", "Системные учётные записи", "/butler/system-accounts", ConfigureSystemAccounts)
                .AddCollectionScreen("roles", "Авторизационные роли", "/butler/roles", ConfigureRoles))
            .Build());

    /// <summary>
    /// Sets up the system-accounts screen. The four ids given to WithActions match the four
    /// AddAction calls below. Search, get and create send POST requests to
    /// "/site/api/v1/account/..." routes and expect Json back. Delete sets no response kind.
    /// WithCreatedItem uses "accountId", the same key as the first detail field. WithOneTimeSecret
    /// reads "password". The create form marks userName with attention. RequireAny groups email and
    /// domainLogin under one message, so the form requirement covers the pair rather than each
    /// field alone.
    /// </summary>
    private static void ConfigureSystemAccounts(CollectionScreenBuilder screen) => screen
        .WithDescription("Интеграционные и сервисные учётные записи")
        .WithActions("searchSystemAccounts", "getSystemAccount", "createSystemAccount", "deleteSystemAccount")
        .WithItems("items", "id", "userName", "accountId", "search")
        .WithCreatedItem("accountId")
        .WithOneTimeSecret("password", "Пароль", "Сохраните пароль: повторно он показан не будет.")
        .WithLabels("Создать", "Удалить", "Подтвердить удаление", "Учётные записи не найдены")
        .AddDetailField("accountId", "Идентификатор", "—")
        .AddDetailField("userName", "Имя", "—")
        .AddDetailField("email", "Email", "—")
        .AddDetailField("domainLogin", "Доменный логин", "—")
        .AddAction("searchSystemAccounts", "Найти", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/site/api/v1/account/search")
            .WithResponseKind("Json"))
        .AddAction("getSystemAccount", "Открыть", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/site/api/v1/account/get")
            .WithResponseKind("Json"))
        .AddAction("createSystemAccount", "Создать учётную запись", action => action
            .WithTransport(HttpMethod.Post.Method, "/site/api/v1/account/create")
            .WithResponseKind("Json")
            .WithInlineForm(form => form
                .WithSubmitLabel("Создать")
                .AddField("userName", "Text", "Имя", field => field.WithAttention())
                .AddField("email", "Email", "Email")
                .AddField("domainLogin", "Text", "Доменный логин")
                .AddField("isService", "Boolean", "Сервисная учётная запись")
                .RequireAny("Укажите email или доменный логин", "email", "domainLogin")))
        .AddAction("deleteSystemAccount", "Удалить", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/site/api/v1/account/delete"));

    /// <summary>
    /// Sets up the roles screen, which has more actions than the four passed to WithActions. The
    /// other actions are reached only by id from sections, the editor and form fields.
    /// loadRoleDirectUsers and loadRoleBindings each feed both a preview section and an editor
    /// section, always with "roleId". Both org-unit expansions call loadRoleBindingUsers by
    /// "orgUnitId" and pass "roleId" as the parent parameter. addRoleDirectUser gets its choices
    /// from loadUserOptions, and createRoleBinding gets its choices from loadOrgUnitOptions.
    /// searchRoles and getRole share the route "/service/api/v1/roles". Delete availability and the
    /// confirmation text come from the "canDelete" and "deleteConfirmation" properties.
    /// </summary>
    private static void ConfigureRoles(CollectionScreenBuilder screen) => screen
        .WithDescription("Роли пользователей, подразделений и системных учётных записей")
        .WithActions("searchRoles", "getRole", "createRole", "deleteRole")
        .WithItems("items", "id", "name", "roleId", "search")
        .WithCreatedItem("roleId")
        .WithLabels("Создать роль", "Удалить роль", "Удалить роль и все её привязки?", "Роли не найдены")
        .WithDeleteAvailabilityProperty("canDelete")
        .WithDeleteConfirmationProperty("deleteConfirmation")
        .AddDetailField("roleId", "Идентификатор", "—")
        .AddDetailField("name", "Название", "—")
        .AddPreviewSection("users", "Пользователи", section => section
            .WithLoadAction("loadRoleDirectUsers", "roleId")
            .WithItems("items", "userId", "name", "Пользователи не назначены")
            .WithCount("directUserCount")
            .WithCompactItem("domainLogin", "sources"))
        .AddPreviewSection("orgUnits", "Подразделения", section => section
            .WithLoadAction("loadRoleBindings", "roleId")
            .WithItems("items", "orgUnitId", "orgUnitPath", "Подразделения не назначены")
            .WithCount("bindingCount")
            .WithExpansion("loadRoleBindingUsers", "orgUnitId", expansion => expansion
                .WithParentIdParameter("roleId")
                .WithItems("items", "name", "Пользователи не найдены")
                .WithCompactItem("domainLogin", null)))
        .AddPreviewSection("systemAccounts", "Системные учётные записи", section => section
            .WithLoadAction("loadRoleSystemAccounts", "roleId")
            .WithItems("items", "userId", "name", "Системные учётные записи не назначены")
            .WithCount("systemAccountCount")
            .WithCompactItem("accountType", "sources"))
        .WithEditor("Состав авторизационной роли", "Редактировать состав", editor => editor
            .WithSaveAction("updateRoleComposition", "Сохранить", "Отмена")
            .AddSection("users", "Пользователи", section => section
                .WithLoadAction("loadRoleDirectUsers", "roleId")
                .WithItems("items", "userId", "name", "Пользователи не назначены")
                .WithCompactItem("domainLogin", "sources")
                .WithSelection("manualUserIds", "isManual")
                .WithAddAction("addRoleDirectUser", "canAssignDirectly")
                .WithDeleteAction("removeRoleDirectUser", "userId", "canRemoveManual"))
            .AddSection("orgUnits", "Подразделения", section => section
                .WithLoadAction("loadRoleBindings", "roleId")
                .WithItems("items", "orgUnitId", "orgUnitPath", "Подразделения не назначены")
                .WithSelection("orgUnitIds")
                .WithAddAction("createRoleBinding", "canBind")
                .WithDeleteAction("deleteRoleBinding", "orgUnitId")
                .WithExpansion("loadRoleBindingUsers", "orgUnitId", expansion => expansion
                    .WithParentIdParameter("roleId")
                    .WithItems("items", "name", "Пользователи не найдены")
                    .WithCompactItem("domainLogin", null))))
        .AddAction("searchRoles", "Найти", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles")
            .WithResponseKind("Json"))
        .AddAction("getRole", "Открыть", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles")
            .WithResponseKind("Json"))
        .AddAction("createRole", "Создать роль", action => action
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/create")
            .WithResponseKind("Json")
            .WithInlineForm(form => form
                .WithSubmitLabel("Создать")
                .AddField("name", "Text", "Название", field => field.WithAttention())))
        .AddAction("deleteRole", "Удалить роль", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/delete"))
        .AddAction("loadRoleDirectUsers", "Загрузить пользователей", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/direct-users")
            .WithResponseKind("Json"))
        .AddAction("loadRoleSystemAccounts", "Загрузить системные учётные записи", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/system-accounts")
            .WithResponseKind("Json"))
        .AddAction("loadRoleBindings", "Загрузить подразделения", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/bindings")
            .WithResponseKind("Json"))
        .AddAction("loadRoleBindingUsers", "Загрузить пользователей подразделения", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/binding-users")
            .WithResponseKind("Json"))
        .AddAction("loadUserOptions", "Загрузить пользователей", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/users")
            .WithResponseKind("Json"))
        .AddAction("addRoleDirectUser", "Добавить пользователя", action => action
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/direct-users/add")
            .WithInlineForm(form => form
                .WithSubmitLabel("Добавить")
                .AddField("userId", "Select", "Пользователь", field => field.WithAttention()
                    .WithRemoteOptions("loadUserOptions",
                        "description",
                        "isAvailable"))))
        .AddAction("removeRoleDirectUser", "Удалить", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/direct-users/remove"))
        .AddAction("updateRoleComposition", "Сохранить состав", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/update-composition"))
        .AddAction("createRoleBinding", "Добавить подразделение", action => action
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/bind")
            .WithInlineForm(form => form
                .WithSubmitLabel("Добавить")
                .AddField("orgUnitId", "Select", "Подразделение", field => field.WithAttention()
                    .WithOptions("loadOrgUnitOptions", "items", "id", "path", "search")))
        )
        .AddAction("deleteRoleBinding", "Удалить", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/unbind"))
        .AddAction("loadOrgUnitOptions", "Загрузить подразделения", action => action
            .AsButton()
            .WithTransport(HttpMethod.Post.Method, "/service/api/v1/roles/orgUnits")
            .WithResponseKind("Json"));
}
