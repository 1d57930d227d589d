/*
 * Configures the role-bindings screen: searching and opening bindings, picking roles and org units
 * from option loaders, showing a binding's role and scope read-only, and listing its recipients.
 */
using Solo.Admin.SDK.Builders;

namespace Solo.Butler.Admin;

internal static class RoleBindingAdminManifest
{
    /// <summary>
    /// Set up the same way as the roles screen. The recipients section loads by bindingId, takes
    /// loadUserOptions as an options response, and splits recipients on allowTransfer into those
    /// with and without the right to pass rights on.
    /// </summary>
    internal static void Configure(CollectionScreenBuilder screen) => screen
        .WithActions(
            ButlerAdminConstants.SearchRoleBindingsActionId,
            ButlerAdminConstants.GetRoleBindingActionId,
            ButlerAdminConstants.LoadRoleOptionsActionId,
            ButlerAdminConstants.LoadOrgUnitOptionsActionId)
        .WithDefaultOptionsActions(ButlerAdminConstants.LoadRoleOptionsActionId, ButlerAdminConstants.LoadOrgUnitOptionsActionId)
        .WithItems("items", "id", "name", "id", "search")
        .WithCreatedItem("id")
        .WithLabels("Создать привязку", string.Empty, string.Empty, "Привязки не найдены")
        .AddDetailField("roleId", "Идентификатор роли", "—", "readOnly")
        .AddDetailField("role", "Роль", "—", "readOnly")
        .AddDetailField("scopeId", "Идентификатор области", "—", "readOnly")
        .AddDetailField("scope", "Область", "—", "readOnly")
        .AddPreviewSection("users", "Получатели", section => section
            .WithLoadAction(ButlerAdminConstants.LoadRoleBindingUsersActionId, "bindingId")
            .WithLoadAction(ButlerAdminConstants.LoadUserOptionsActionId, optionsResponse: true)
            .WithItems("items", "id", "name", "Получатели не указаны")
            .WithCompactItem("description", "kind")
            .WithBooleanTabs("allowTransfer", "Передача прав", "Обычные права", "Получателей с передачей прав нет", "Получателей с обычными правами нет", "kind", "GiveAway"));
}
