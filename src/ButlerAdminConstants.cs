/*
 * Holds the string identifiers shared by the Butler admin code: the service id, the action ids
 * used by the system-account, role and role-binding screens, and the name of the named HttpClient.
 */
namespace Solo.Butler.Admin;

internal static class ButlerAdminConstants
{
    public const string ServiceId = "butler";
    /// <summary>
    /// Each value must equal the literal that ButlerAdminOperationHandler matches by ordinal prefix
    /// and the entry in AllowlistedActions. Those places repeat the strings instead of reading
    /// these constants, so renaming a constant here alone breaks the link.
    /// </summary>
    public const string SearchSystemAccountsActionId = "searchSystemAccounts";
    public const string GetSystemAccountActionId = "getSystemAccount";
    public const string CreateSystemAccountActionId = "createSystemAccount";
    public const string DeleteSystemAccountActionId = "deleteSystemAccount";
    public const string SearchRolesActionId = "searchRoles";
    public const string GetRoleActionId = "getRole";
    public const string CreateRoleActionId = "createRole";
    public const string DeleteRoleActionId = "deleteRole";
    public const string LoadRoleDirectUsersActionId = "loadRoleDirectUsers";
    public const string LoadRoleSystemAccountsActionId = "loadRoleSystemAccounts";
    public const string LoadRoleBindingsActionId = "loadRoleBindings";
    public const string LoadRoleBindingUsersActionId = "loadRoleBindingUsers";
    public const string LoadUserOptionsActionId = "loadUserOptions";
    public const string AddRoleDirectUserActionId = "addRoleDirectUser";
    public const string RemoveRoleDirectUserActionId = "removeRoleDirectUser";
    public const string UpdateRoleCompositionActionId = "updateRoleComposition";
    public const string SearchRoleBindingsActionId = "searchRoleBindings";
    public const string GetRoleBindingActionId = "getRoleBinding";
    public const string CreateRoleBindingActionId = "createRoleBinding";
    public const string DeleteRoleBindingActionId = "deleteRoleBinding";
    public const string LoadRoleOptionsActionId = "loadRoleOptions";
    public const string LoadOrgUnitOptionsActionId = "loadOrgUnitOptions";
    /// <summary>
    /// Names the HttpClient registered in AddButlerAdmin and is passed to
    /// AddAllowlistedProxyRoutes, which ties the allowlisted routes to the client configured there.
    /// </summary>
    public const string ClientName = "Solo.Butler.Admin";
}
