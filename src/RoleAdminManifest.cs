/*
 * Configures the roles screen: searching and opening roles, role and org-unit option lookups,
 * read-only detail fields, and two preview sections listing a role's direct users and its system
 * accounts.
 */
using Solo.Admin.SDK.Builders;

namespace Solo.Butler.Admin;

internal static class RoleAdminManifest
{
    /// <summary>
    /// Only search, get and the two option loaders are listed in WithActions, and both loaders
    /// serve as default option sources. Each preview section loads by the opened role's roleId,
    /// also loads loadUserOptions as an options response, and splits entries on isKeeper. The
    /// closing AddAction calls register the three loaders by id alone, with no label or form.
    /// </summary>
    internal static void Configure(CollectionScreenBuilder screen) => screen
        .WithActions(
            ButlerAdminConstants.SearchRolesActionId,
            ButlerAdminConstants.GetRoleActionId,
            ButlerAdminConstants.LoadRoleOptionsActionId,
            ButlerAdminConstants.LoadOrgUnitOptionsActionId)
        .WithDefaultOptionsActions(ButlerAdminConstants.LoadRoleOptionsActionId, ButlerAdminConstants.LoadOrgUnitOptionsActionId)
        .WithItems("items", "id", "name", "id", "search")
        .WithCreatedItem("id")
        .WithLabels("Создать роль", string.Empty, string.Empty, "Роли не найдены")
        .AddDetailField("id", "Id")
        .AddDetailField("isDeleted", "IsDeleted")
        .AddDetailField("includedRoles", "Включённые роли", "—", "readOnly", "\n")
        .AddDetailField("compositionMode", "Состав прав", "—", "readOnly", "\n")
        .AddPreviewSection("directUsers", "Пользователи с ролью", section => section
            .WithLoadAction(ButlerAdminConstants.LoadRoleDirectUsersActionId, "roleId")
            .WithLoadAction(ButlerAdminConstants.LoadUserOptionsActionId, optionsResponse: true)
            .WithItems("items", "id", "name", "Пользователи не указаны")
            .WithCompactItem("description", "kind")
            .WithBooleanTabs("isKeeper", "Владельцы", "Обычный состав", "Владельцев нет", "Обычного состава нет", "type", "owner"))
        .AddPreviewSection("systemAccounts", "Системные учётные записи", section => section
            .WithLoadAction(ButlerAdminConstants.LoadRoleSystemAccountsActionId, "roleId")
            .WithLoadAction(ButlerAdminConstants.LoadUserOptionsActionId, optionsResponse: true)
            .WithItems("items", "id", "name", "Системные учётные записи не указаны")
            .WithCompactItem("description", "kind")
            .WithBooleanTabs("isKeeper", "Владельцы", "Обычный состав", "Владельцев нет", "Обычного состава нет", "type", "owner"))
        .AddAction(ButlerAdminConstants.LoadUserOptionsActionId)
        .AddAction(ButlerAdminConstants.LoadRoleOptionsActionId)
        .AddAction(ButlerAdminConstants.LoadOrgUnitOptionsActionId);
}
