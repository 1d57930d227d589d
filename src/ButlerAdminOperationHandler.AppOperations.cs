/*
 * Answers Butler admin operations by matching the action id against a fixed chain of prefixes and
 * returning an SDK result built from the request. Ids starting with integration. are instead
 * passed to integrations.ExecuteAsync, which forwards them to Butler's API. An id that matches
 * none of the tests raises InvalidOperationException.
 */
using System.Text.Json;
using Solo.Admin.SDK;
using Solo.Admin.SDK.OperationResults;
using Solo.Admin.SDK.Records;

namespace Solo.Butler.Admin;

internal sealed partial class ButlerAdminOperationHandler : IAdminOperationHandler
{
    /// <summary>
    /// The conditional chain is tested top to bottom with ordinal prefix matching, so order decides
    /// the branch. For example, getRoleBinding also starts with getRole and is answered by that
    /// earlier branch, which yields the same Detail result; createRoleBinding and deleteRoleBinding
    /// behave the same way. Delete branches pass the reason from ReasonOf, and only the integration
    /// branch awaits. A null ActionId fails every test and reaches the throw.
    /// </summary>
    public async ValueTask<AdminOperationResult> HandleAsync(OperationRequest operation, CancellationToken ct)
        => HasOperation(operation.ActionId, "searchSystemAccounts") ? AdminOperationResult.CollectionPage(operation) :
           HasOperation(operation.ActionId, "getSystemAccount") ? AdminOperationResult.Detail(operation) :
           HasOperation(operation.ActionId, "createSystemAccount") ? AdminOperationResult.Created(operation) :
           IsUpdate(operation.ActionId, "deleteSystemAccount") ? AdminOperationResult.DeleteResult(
               operation,
               ReasonOf(operation)) :
           HasOperation(operation.ActionId, "searchRoles") ? AdminOperationResult.CollectionPage(operation) :
           HasOperation(operation.ActionId, "getRole") ? AdminOperationResult.Detail(operation) :
           HasOperation(operation.ActionId, "createRole") ? AdminOperationResult.Created(operation) :
           IsUpdate(operation.ActionId, "deleteRole") ? AdminOperationResult.DeleteResult(
               operation,
               ReasonOf(operation)) :
           HasOperation(operation.ActionId, "loadRoleDirectUsers") ||
           HasOperation(operation.ActionId, "loadRoleSystemAccounts") ||
           HasOperation(operation.ActionId, "loadRoleBindings") ||
           HasOperation(operation.ActionId, "loadRoleBindingUsers") ||
           HasOperation(operation.ActionId, "loadUserOptions") ||
           HasOperation(operation.ActionId, "loadRoleOptions") ||
           HasOperation(operation.ActionId, "loadOrgUnitOptions") ? AdminOperationResult.OptionsPage(operation) :
           IsUpdate(operation.ActionId, "addRoleDirectUser") ||
           IsUpdate(operation.ActionId, "removeRoleDirectUser") ||
           IsUpdate(operation.ActionId, "updateRoleComposition") ? AdminOperationResult.SuccessfulChange() :
           HasOperation(operation.ActionId, "searchRoleBindings") ? AdminOperationResult.CollectionPage(operation) :
           HasOperation(operation.ActionId, "getRoleBinding") ? AdminOperationResult.Detail(operation) :
           HasOperation(operation.ActionId, "createRoleBinding") ? AdminOperationResult.Created(operation) :
           IsUpdate(operation.ActionId, "deleteRoleBinding") ? AdminOperationResult.DeleteResult(
               operation,
               ReasonOf(operation)) :
           (operation.ActionId?.StartsWith("integration.", StringComparison.Ordinal) ?? false)
                ? await integrations.ExecuteAsync(operation.ActionId!, operation, ct)
           : throw new InvalidOperationException("Неизвестная административная операция Butler"
           );

    /// <summary>
    /// Ordinal prefix test that is false for a null id; IsUpdate below performs the identical test.
    /// </summary>
    private static bool HasOperation(string? actionId, string operation) =>
        actionId is not null && actionId.StartsWith(operation, StringComparison.Ordinal);

    private static bool IsUpdate(string? actionId, string operation) =>
        actionId is not null && actionId.StartsWith(operation, StringComparison.Ordinal);

    /// <summary>
    /// Returns body.reason only when the body is a JSON object whose reason is a string. A missing
    /// body, a non-object body or {"reason": 5} all give null.
    /// </summary>
    private static string? ReasonOf(OperationRequest operation) =>
        operation.Body is { ValueKind: JsonValueKind.Object } body &&
        body.TryGetProperty("reason", out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;
}
