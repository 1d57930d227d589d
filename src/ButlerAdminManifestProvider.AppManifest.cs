/*
 * Describes the Butler admin application to the admin SDK as one app with three collection
 * screens, for system accounts, roles and role bindings. CreateManifest builds the whole manifest
 * anew on every GetManifestAsync call. It registers the allowlisted proxy routes from
 * AllowlistedActions and fills each screen through a builder callback. The system-account builder
 * is then handed to the OIDC allowlist and integration-token configurators, and the role and
 * binding screens are delegated to their own Configure methods. Action ids declared here must
 * match the ones ButlerAdminOperationHandler answers.
 */
using Microsoft.AspNetCore.Http;
using Solo.Admin.SDK;
using Solo.Admin.SDK.Builders;
using Solo.Admin.SDK.Records;
using Solo.Butler.Common.WellKnown;

namespace Solo.Butler.Admin;

/// <summary>Провайдер манифеста Admin для основного Solo API Butler.</summary>
internal sealed partial class ButlerAdminManifestProvider : IAdminManifestProvider
{
    /// <summary>
    /// Pairs of action id and description handed to AddAllowlistedProxyRoutes; only actions in this
    /// list are passed as routes. The integration entries mirror the nine verbs that
    /// IntegrationTokenAdminOperations.ExecuteAsync accepts, and the remaining ids repeat
    /// ButlerAdminConstants.
    /// </summary>
    private static readonly IReadOnlyList<(string Action, string Description)> AllowlistedActions =
    [
        ("oidcAllowlist.search", "Загружает белый список разрешённых OIDC-получателей."),
        ("oidcAllowlist.get", "Открывает получателя из собственного белого списка."),
        ("oidcAllowlist.people", "Ищет сотрудника для добавления через собственный API."),
        ("oidcAllowlist.add", "Добавляет получателя в собственный белый список."),
        ("oidcAllowlist.remove", "Удаляет получателя из собственного белого списка."),
        ("oidcAllowlist.setEnabled", "Включает или выключает ограничение входа через OIDC."),
        ("integration.audiences", "Возвращает назначения интеграционных клиентов Butler."),
        ("integration.search", "Ищет интеграционных OAuth-клиентов Butler."),
        ("integration.get", "Загружает интеграционного OAuth-клиента Butler."),
        ("integration.create", "Создаёт интеграционного OAuth-клиента."),
        ("integration.issue", "Выпускает токен доступа для интеграционного клиента."),
        ("integration.tokens", "Возвращает метаданные токенов интеграционного клиента."),
        ("integration.revoke", "Отзывает токен интеграционного клиента."),
        ("integration.revokeAll", "Отзывает все токены интеграционного клиента."),
        ("integration.deactivate", "Отключает интеграционного OAuth-клиента."),
        ("searchSystemAccounts", "Ищет системные учётные записи."),
        ("getSystemAccount", "Загружает системную учётную запись."),
        ("createSystemAccount", "Создаёт системную учётную запись."),
        ("deleteSystemAccount", "Удаляет или деактивирует системную учётную запись."),
        ("searchRoles", "Ищет роли."),
        ("getRole", "Загружает роль."),
        ("createRole", "Создаёт роль."),
        ("deleteRole", "Удаляет роль."),
        ("loadRoleDirectUsers", "Возвращает прямых пользователей роли."),
        ("loadRoleSystemAccounts", "Возвращает системные учётные записи роли."),
        ("loadRoleBindings", "Возвращает подразделения роли."),
        ("loadRoleBindingUsers", "Возвращает получателей привязки роли."),
        ("loadUserOptions", "Возвращает пользователей и системные учётные записи."),
        ("addRoleDirectUser", "Добавляет прямого получателя роли."),
        ("removeRoleDirectUser", "Удаляет прямого получателя роли."),
        ("updateRoleComposition", "Обновляет состав роли."),
        ("searchRoleBindings", "Ищет привязки ролей."),
        ("getRoleBinding", "Загружает привязку роли."),
        ("createRoleBinding", "Создаёт привязку роли."),
        ("deleteRoleBinding", "Удаляет привязку роли."),
        ("loadRoleOptions", "Возвращает роли для форм."),
        ("loadOrgUnitOptions", "Возвращает области для форм.")
    ];

    /// <inheritdoc />
    public ValueTask<AppManifest> GetManifestAsync(HttpContext httpContext, CancellationToken cancellationToken)
        => ValueTask.FromResult(CreateManifest());

    /// <summary>
    /// Builds the manifest synchronously and without using the request, so GetManifestAsync can
    /// wrap it in a completed ValueTask and ignore the context and token. Being static, it can also
    /// be called without a provider instance.
    /// </summary>
    internal static AppManifest CreateManifest() => AdminManifest.App(
        ServiceIdentifier.Butler.ToString(), "Butler", "Admin", "0.4.5",
        "Управляет системными учётными записями Butler.")
        .AddAllowlistedProxyRoutes(ButlerAdminConstants.ClientName, AllowlistedActions)
        .AddScreen(screen =>
        {
            // Sets the view type, screen id, title and group; the configurators called at the end
            // of this callback call WithDescription again on this same builder.
            screen
                .WithViewType(ViewType.Collection)
                .WithIdentity("systemAccounts", "Системные УЗ", "Организационная структура")
                .WithDescription("Службы, обмен и расширения 1С. Удаление полностью убирает токены и права; явно назначенные роли выводятся предупреждением.");
            // Lists the actions this screen may call and makes loadOrgUnitOptions the default
            // options source. The isDeleted tabs split existing and deleted accounts, and
            // '!isDeleted' ties delete availability to accounts whose isDeleted is false. The
            // editor's Удалена toggle is bound to deleteSystemAccount, so flipping it sends the
            // same delete action that HandleAsync answers with an optional reason.
            screen
                .WithActions(
                    ButlerAdminConstants.SearchSystemAccountsActionId,
                    ButlerAdminConstants.GetSystemAccountActionId,
                    ButlerAdminConstants.CreateSystemAccountActionId,
                    ButlerAdminConstants.DeleteSystemAccountActionId,
                    ButlerAdminConstants.LoadOrgUnitOptionsActionId)
                .WithDefaultOptionsActions(ButlerAdminConstants.LoadOrgUnitOptionsActionId)
                .WithItems("items", "id", "name", "accountId", "search")
                .WithBooleanTabs("isDeleted", "Существующие УЗ", "Удалённые УЗ", "УЗ не найдены", "Удалённые УЗ отсутствуют")
                .AddRolesCell().WithCreatedItem("accountId")
                .WithLabels("Создать УЗ", "Удалить УЗ", "Удалить системную учётную запись? Все её токены будут отозваны.", "Системные учётные записи не найдены")
                .WithDeleteAvailabilityProperty("!isDeleted")
                .AddDetailField("accountId", "Идентификатор")
                .AddDetailField("name", "Название")
                .AddDetailField("isDeleted", "IsDeleted")
                .AddDetailField("description", "Описание")
                .AddDetailField(
                       "rolesFormatted",
                       "Роли",
                       "—",
                       "readonly")
                .WithEditor("Системная УЗ", "Данные сохраняются сразу. Роли одного и того же пользователя объединяются пересечением: явный запрет выигрывает.", editor => editor
                    .AddToggle("Удалена", "isDeleted", "deleteSystemAccount"))
                .AddAction(ButlerAdminConstants.SearchSystemAccountsActionId, "Загрузить список", action => action.AsButton())
                .AddAction(ButlerAdminConstants.GetSystemAccountActionId, "Открыть УЗ", action => action.AsButton())
                .AddAction(ButlerAdminConstants.LoadOrgUnitOptionsActionId)
                .AddAction(ButlerAdminConstants.CreateSystemAccountActionId, "Создать УЗ", action => action
                    .WithInlineForm(form => form
                        .WithSubmitLabel("Создать")
                        .AddField(
                            "name",
                            "Text",
                            "Название",
                            field => field.WithAttention(true))))
                .AddAction(ButlerAdminConstants.DeleteSystemAccountActionId, "Удалить УЗ", action => action);

            // Both configurators act on this same system-account builder after the settings above.
            // They add the OIDC allowlist and integration-client actions, fields and labels to
            // this screen rather than to separate screens, and their repeated calls such as
            // WithItems, WithLabels or WithDescription reach the builder last.
            OidcAllowlistAdminManifest.Configure(screen);
            IntegrationTokenAdminManifest.Configure(screen);
        })
        .AddScreen(screen =>
        {
            // Only the identity and description are set here; actions, fields and preview sections
            // come from RoleAdminManifest.Configure.
            screen
                .WithViewType(ViewType.Collection)
                .WithIdentity("roles", "Роли", "Дерево структуры")
                .WithDescription("Аддитивные роли Butler. Привязка создаётся под областью и автоматически распространяется на её поддерево.");
            RoleAdminManifest.Configure(screen);
        })
        .AddScreen(screen =>
        {
            // Configured the same way, with the rest supplied by
            // RoleBindingAdminManifest.Configure.
            screen
                .WithViewType(ViewType.Collection)
                .WithIdentity("roleBindings", "Привязки ролей", "Роли")
                .WithDescription("Что, кому и где назначено. Отдельное обратимое право на передачу прав видно явно.");
            RoleBindingAdminManifest.Configure(screen);
        });
}
