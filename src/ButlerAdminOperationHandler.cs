/*
 * Runs admin operations for the Butler service: an action id is mapped to a handler method, and
 * each handler calls the Butler HTTP API through a named HttpClient, then reshapes the JSON reply
 * for the admin UI. ExecuteAsync logs the actor and audit target before dispatch, logs the HTTP
 * status afterwards, and logs and rethrows any exception. Handlers share one pattern: read and
 * validate fields from the request body with the JSON helpers at the bottom, call SendAsync, and
 * turn a non-success reply into an error result with the downstream status. Actions with the
 * "integration." prefix are passed to the injected integration operations, and "oidcAllowlist."
 * actions are forwarded by path.
 */
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Solo.Admin.SDK;
using Solo.Admin.SDK.OperationResults;
using Solo.Admin.SDK.Records;

namespace Solo.Butler.Admin;

internal sealed partial class ButlerAdminOperationHandler(
    IHttpClientFactory httpClientFactory,
    ILogger<ButlerAdminOperationHandler> logger,
    IntegrationTokenAdminOperations integrations) : IOperationHandler
{
    /// <summary>
    /// Base path for all role, binding, user-option and org-unit calls; account and allowlist calls
    /// use literal /site/api/v1 paths instead.
    /// </summary>
    private const string RolesPath = "/service/api/v1/roles";

    public string ServiceId => ButlerAdminConstants.ServiceId;

    /// <summary>
    /// Validation failures and unknown action ids surface as InvalidOperationException rather than
    /// as results. A downstream non-success reply does not throw: it comes back as an error result
    /// and is logged as "completed" with that status.
    /// </summary>
    public async ValueTask<AdminOperationResult> ExecuteAsync(ResolvedAction action, OperationRequest request,
        CancellationToken cancellationToken = default)
    {
        // Actor and target are computed before the try block, so a failure here would not reach
        // the failure log below; both helpers only read values and fall back to placeholder
        // strings.
        var actorId = GetActorId(request.HttpContext);
        var target = GetAuditTarget(action.Action.Id, request.Body);

        logger.LogInformation(
            "Butler admin operation {OperationId} started by user {ActorId} for {Target}",
            action.Action.Id,
            actorId,
            target);

        try
        {
            // The plain ids are matched exactly and are checked before the two prefix guards. An
            // id that matches neither an exact id nor a prefix reaches the throwing default arm.
            var result = action.Action.Id switch
            {
                "searchSystemAccounts" => await SearchSystemAccountsAsync(cancellationToken),
                "getSystemAccount" => await GetSystemAccountAsync(request, cancellationToken),
                "createSystemAccount" => await CreateSystemAccountAsync(request, cancellationToken),
                "deleteSystemAccount" => await DeleteSystemAccountAsync(request, cancellationToken),
                "searchRoles" => await SearchRolesAsync(request, cancellationToken),
                "getRole" => await GetRoleAsync(request, cancellationToken),
                "createRole" => await CreateRoleAsync(request, cancellationToken),
                "deleteRole" => await DeleteRoleAsync(request, cancellationToken),
                "loadRoleDirectUsers" => await LoadRoleDirectUsersAsync(request, cancellationToken),
                "loadRoleSystemAccounts" => await LoadRoleSystemAccountsAsync(request, cancellationToken),
                "loadRoleBindings" => await LoadRoleBindingsAsync(request, cancellationToken),
                "loadRoleBindingUsers" => await LoadRoleBindingUsersAsync(request, cancellationToken),
                "loadUserOptions" => await LoadUserOptionsAsync(request, cancellationToken),
                "addRoleDirectUser" => await AddRoleDirectUserAsync(request, cancellationToken),
                "removeRoleDirectUser" => await RemoveRoleDirectUserAsync(request, cancellationToken),
                "updateRoleComposition" => await UpdateRoleCompositionAsync(request, cancellationToken),
                "searchRoleBindings" => await SearchRoleBindingsAsync(request, cancellationToken),
                "getRoleBinding" => await GetRoleBindingAsync(request, cancellationToken),
                "createRoleBinding" => await CreateRoleBindingAsync(request, cancellationToken),
                "deleteRoleBinding" => await DeleteRoleBindingAsync(request, cancellationToken),
                "loadRoleOptions" => await LoadRoleOptionsAsync(request, cancellationToken),
                "loadOrgUnitOptions" => await LoadOrgUnitOptionsAsync(request, cancellationToken),
                _ when action.Action.Id.StartsWith("integration.", StringComparison.Ordinal) =>
                    await integrations.ExecuteAsync(
                        action.Action.Id,
                        request,
                        cancellationToken),
                _ when action.Action.Id.StartsWith("oidcAllowlist.", StringComparison.Ordinal) =>
                    await ExecuteAllowlistAsync(action.Action.Id, request, cancellationToken),
                _ => throw new InvalidOperationException(
                    $"Unsupported Butler admin action '{action.Action.Id}'.")
            };

            // GetStatusCode reads the status stored in the result, so a forwarded 4xx or 5xx from
            // the downstream service also appears here.
            logger.LogInformation(
                "Butler admin operation {OperationId} completed by user {ActorId} for {Target} with HTTP {StatusCode}",
                action.Action.Id,
                actorId,
                target,
                GetStatusCode(result));
            return result;
        }
        catch (Exception exception)
        {
            // The exception is logged with the same operation, actor and target fields as the
            // start message, then rethrown unchanged so the caller still sees it.
            logger.LogError(
                exception,
                "Butler admin operation {OperationId} failed for user {ActorId} and target {Target}",
                action.Action.Id,
                actorId,
                target);
            throw;
        }
    }

    /// <summary>
    /// Takes no input from the request and returns the downstream JSON as received, with the
    /// downstream status code.
    /// </summary>
    private async Task<AdminOperationResult> SearchSystemAccountsAsync(CancellationToken ct)
    {
        using var downstream = await SendAsync(HttpMethod.Get, "/site/api/v1/account/search", null, ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        var value = await ReadJsonAsync(downstream, ct);
        return AdminOperationResult.Json(value, (int)downstream.StatusCode);
    }


    /// <summary>
    /// Forwards six allowlist operations to one POST endpoint each. For example,
    /// "oidcAllowlist.add" becomes "add" and is posted to /site/api/v1/oidcAllowlist/add.
    /// </summary>
    private async Task<AdminOperationResult> ExecuteAllowlistAsync(
        string actionId,
        OperationRequest request,
        CancellationToken ct)
    {
        // The range slice removes the prefix, which the dispatcher has already matched, so the
        // remainder is the operation name.
        var operation = actionId["oidcAllowlist.".Length..];
        // Only these six names are forwarded; any other suffix throws before a request is built.
        if (operation is not ("search" or "get" or "people" or "setEnabled" or "add" or "remove"))
        {
            throw new InvalidOperationException($"Unsupported OIDC allowlist action '{actionId}'.");
        }

        // A missing body is replaced by an empty JSON object, so the downstream endpoint always
        // receives a JSON payload.
        using var response = await SendAsync(
            HttpMethod.Post,
            $"/site/api/v1/oidcAllowlist/{operation}",
            request.Body ?? JsonSerializer.SerializeToElement(new { }),
            ct);
        if (!response.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(response, ct);
        }

        // "remove" returns an empty result with the downstream status and does not read the body;
        // every other operation parses and returns the reply JSON.
        return operation == "remove"
            ? AdminOperationResult.NoContent((int)response.StatusCode)
            : AdminOperationResult.Json(await ReadJsonAsync(response, ct), (int)response.StatusCode);
    }

    private async Task<AdminOperationResult> GetSystemAccountAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        // The id must be a non-empty GUID; the "D" format below writes it as 36 hyphenated
        // characters in the query string.
        var accountId = GetRequiredGuid(request.Body, "accountId");
        using var downstream = await SendAsync(
            HttpMethod.Get,
            $"/site/api/v1/account/get?accountId={accountId:D}",
            null,
            ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        var value = await ReadJsonAsync(downstream, ct);
        return AdminOperationResult.Json(value, (int)downstream.StatusCode);
    }

    /// <summary>
    /// Creates an account and returns its id together with the password from the downstream reply.
    /// </summary>
    private async Task<AdminOperationResult> CreateSystemAccountAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        // Only a missing body is rejected here; userName is required separately through
        // GetRequiredString.
        var body = request.Body
                   ?? throw new InvalidOperationException("Request body is required.");
        // The account id is generated here rather than by the downstream service, so the same
        // value can be returned to the caller below.
        var accountId = Guid.NewGuid();
        // isService is true only when it is a real JSON true, so a missing field gives
        // "Integration". Email and domain login are sent as { value } wrappers, or as null when
        // absent or blank.
        var createBody = new
        {
            id = accountId,
            type = GetOptionalBoolean(body, "isService") ? "Service" : "Integration",
            userName = GetRequiredString(body, "userName"),
            email = GetOptionalString(body, "email") is { } email ? new { value = email } : null,
            domainLogin = GetOptionalString(body, "domainLogin") is { } domainLogin
                ? new { value = domainLogin }
                : null
        };

        // The reply carries a password, so caching is turned off. The headers are set before the
        // downstream call, so error replies get them too.
        request.HttpContext.Response.Headers.CacheControl = "no-store";
        request.HttpContext.Response.Headers.Pragma = "no-cache";

        using var downstream = await SendAsync(HttpMethod.Post, "/site/api/v1/account/create", createBody, ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        var created = await ReadJsonAsync(downstream, ct);
        // Only the account id and the password go back to the caller. If the downstream reply has
        // no usable password, this throws even though the downstream call succeeded.
        return AdminOperationResult.Json(new
        {
            accountId,
            password = GetRequiredString(created, "password")
        }, (int)downstream.StatusCode);
    }

    private async Task<AdminOperationResult> DeleteSystemAccountAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        // Only the account id is taken from the body; it is posted to the delete endpoint as JSON.
        var accountId = GetRequiredGuid(request.Body, "accountId");
        using var downstream = await SendAsync(
            HttpMethod.Post,
            "/site/api/v1/account/delete",
            new { accountId },
            ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        return AdminOperationResult.NoContent((int)downstream.StatusCode);
    }

    /// <summary>
    /// Fetches the full role list and filters it in memory, because no search parameter is sent
    /// downstream.
    /// </summary>
    private async Task<AdminOperationResult> SearchRolesAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        using var downstream = await SendAsync(HttpMethod.Get, RolesPath, null, ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        // A blank or missing search becomes null, and Contains treats null as match-all.
        var search = GetOptionalString(request.Body, "search");
        var roleList = await ReadJsonArrayAsync(downstream, ct);
        // Any role without a name or a valid id throws, which fails the whole search. Results are
        // ordered by name without regard to case.
        var roles = roleList
            .Where(role => Contains(GetRequiredString(role, "name"), search))
            .Select(role => new
            {
                id = GetRequiredGuid(role, "id"),
                name = GetRequiredString(role, "name")
            })
            .OrderBy(role => role.name, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return AdminOperationResult.Json(
            new { items = roles },
            (int)downstream.StatusCode);
    }

    /// <summary>
    /// Builds one role's detail view from four sequential downstream calls: all roles, all
    /// bindings, the direct users and the system accounts. The first failing call returns its error
    /// and the remaining calls are skipped.
    /// </summary>
    private async Task<AdminOperationResult> GetRoleAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        var roleId = GetRequiredGuid(request.Body, "roleId");

        // 1. Загружаем базовую информацию о роли из списка ролей
        using var rolesResponse = await SendAsync(HttpMethod.Get, RolesPath, null, ct);
        if (!rolesResponse.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(rolesResponse, ct);
        }

        var rolesArray = await ReadJsonArrayAsync(rolesResponse, ct);
        // JsonElement is a struct, so when nothing matches FirstOrDefault returns
        // default(JsonElement), whose ValueKind is Undefined; that case is checked next. A role
        // with a malformed id throws while the list is scanned.
        var role = rolesArray.FirstOrDefault(candidate => GetRequiredGuid(candidate, "id") == roleId);

        if (role.ValueKind == JsonValueKind.Undefined)
        {
            return NotFound("Роль не найдена.");
        }

        // 2. Загружаем привязки с подразделениями для этой роли
        using var bindingsResponse = await SendAsync(HttpMethod.Get, $"{RolesPath}/bindings", null, ct);
        if (!bindingsResponse.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(bindingsResponse, ct);
        }

        var allBindings = await ReadJsonArrayAsync(bindingsResponse, ct);

        // Bindings are filtered to this role by roleInfo.id; a binding without a roleInfo object
        // or a valid id throws.
        var bindings = allBindings
            .Where(binding => GetRequiredGuid(GetRequiredObject(binding, "roleInfo"), "id") == roleId)
            .ToArray();

        // Paths are deduplicated without regard to case, so two bindings whose org units share a
        // path count once in bindingCount.
        var bindingPaths = bindings
            .Select(binding => GetOrgUnitPath(GetRequiredObject(binding, "orgUnitInfo")))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // 3. Непосредственные пользователи роли
        using var usersResponse = await SendAsync(HttpMethod.Get, $"{RolesPath}/{roleId:D}/direct-users", null, ct);
        if (!usersResponse.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(usersResponse, ct);
        }

        var directUsers = await ReadJsonArrayAsync(usersResponse, ct);

        using var systemAccountsResponse = await SendAsync(
            HttpMethod.Get,
            $"{RolesPath}/{roleId:D}/system-accounts",
            null,
            ct);
        if (!systemAccountsResponse.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(systemAccountsResponse, ct);
        }

        var directSystemAccounts = await ReadJsonArrayAsync(systemAccountsResponse, ct);

        // These counts feed both the returned fields and the delete confirmation text, so the
        // dialog text and the counters always agree.
        var userCount = directUsers.Length;
        var orgUnitCount = bindingPaths.Length;
        var systemAccountCount = directSystemAccounts.Length;
        var deleteMessage =
            $"Удалить роль вместе с привязками: пользователей — {userCount}, " +
            $"подразделений — {orgUnitCount}, системных учётных записей — {systemAccountCount}?";

        // The status is fixed at 200 because this result is assembled from several downstream
        // replies rather than one.
        return AdminOperationResult.Json(new
        {
            roleId,
            name = GetRequiredString(role, "name"),
            canBind = GetOptionalBoolean(role, "canBind"),
            canAssignDirectly = GetOptionalBoolean(role, "canAssignDirectly"),
            canDelete = GetOptionalBoolean(role, "canDelete"),
            directUserCount = userCount,
            bindingCount = orgUnitCount,
            systemAccountCount,
            deleteConfirmation = deleteMessage
        }, 200);
    }

    private async Task<AdminOperationResult> CreateRoleAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        // The name is trimmed by the helper and must not be blank; the new role id comes from the
        // downstream reply, not from this code.
        var name = GetRequiredString(request.Body, "name");
        using var downstream = await SendAsync(
            HttpMethod.Post,
            $"{RolesPath}/create",
            new { name },
            ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        var created = await ReadJsonAsync(downstream, ct);
        // The downstream reply must contain a valid non-empty id, or this throws after the role
        // has been created.
        return AdminOperationResult.Json(new { roleId = GetRequiredGuid(created, "id") }, (int)downstream.StatusCode);
    }

    private async Task<AdminOperationResult> DeleteRoleAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        var roleId = GetRequiredGuid(request.Body, "roleId");
        using var downstream = await SendAsync(
            HttpMethod.Post,
            $"{RolesPath}/delete",
            new { roleId },
            ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        return AdminOperationResult.NoContent((int)downstream.StatusCode);
    }

    /// <summary>
    /// Both loaders share LoadRoleHoldersAsync and differ only in the URL segment, so their items
    /// have the same shape.
    /// </summary>
    private Task<AdminOperationResult> LoadRoleDirectUsersAsync(
        OperationRequest request,
        CancellationToken ct) =>
        LoadRoleHoldersAsync(request, "direct-users", ct);

    private Task<AdminOperationResult> LoadRoleSystemAccountsAsync(
        OperationRequest request,
        CancellationToken ct) =>
        LoadRoleHoldersAsync(request, "system-accounts", ct);

    /// <summary>
    /// The segment is appended after the role id, for example ".../roles/{roleId}/direct-users".
    /// Every holder is mapped through MapRoleHolder.
    /// </summary>
    private async Task<AdminOperationResult> LoadRoleHoldersAsync(
        OperationRequest request,
        string segment,
        CancellationToken ct)
    {
        var roleId = GetRequiredGuid(request.Body, "roleId");
        using var downstream = await SendAsync(
            HttpMethod.Get,
            $"{RolesPath}/{roleId:D}/{segment}",
            null,
            ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        var users = await ReadJsonArrayAsync(downstream, ct);
        return AdminOperationResult.Json(new { items = users.Select(MapRoleHolder).ToArray() }, (int)downstream.StatusCode);
    }

    /// <summary>
    /// Reads all bindings and keeps this role's bindings. Unlike GetRoleAsync, it does not
    /// deduplicate by path, so each binding becomes one item.
    /// </summary>
    private async Task<AdminOperationResult> LoadRoleBindingsAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        var roleId = GetRequiredGuid(request.Body, "roleId");
        using var downstream = await SendAsync(HttpMethod.Get, $"{RolesPath}/bindings", null, ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        var bindings = await ReadJsonArrayAsync(downstream, ct);
        var mappedBindings = bindings
            .Where(binding => GetRequiredGuid(GetRequiredObject(binding, "roleInfo"), "id") == roleId)
            .Select(binding =>
            {
                var orgUnit = GetRequiredObject(binding, "orgUnitInfo");
                return new
                {
                    orgUnitId = GetRequiredGuid(orgUnit, "id"), orgUnitPath = GetOrgUnitPath(orgUnit)
                };
            })
            .OrderBy(binding => binding.orgUnitPath, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return AdminOperationResult.Json(new { items = mappedBindings }, (int)downstream.StatusCode);
    }

    /// <summary>
    /// Both ids must be non-empty GUIDs. The users are mapped as user options, so each one carries
    /// the fixed manual and available flags.
    /// </summary>
    private async Task<AdminOperationResult> LoadRoleBindingUsersAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        var roleId = GetRequiredGuid(request.Body, "roleId");
        var orgUnitId = GetRequiredGuid(request.Body, "orgUnitId");
        using var downstream = await SendAsync(
            HttpMethod.Get,
            $"{RolesPath}/{roleId:D}/bindings/{orgUnitId:D}/users",
            null,
            ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        var users = await ReadJsonArrayAsync(downstream, ct);
        return AdminOperationResult.Json(new { items = users.Select(MapUserOption).ToArray() }, (int)downstream.StatusCode);
    }

    private async Task<AdminOperationResult> LoadUserOptionsAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        // A blank search is treated like a missing one, so the unfiltered users endpoint is
        // called.
        var search = GetOptionalString(request.Body, "search");
        // The search text is URI-escaped, so spaces or ampersands in it cannot break the query
        // string.
        var path = search is null
            ? $"{RolesPath}/users"
            : $"{RolesPath}/users?search={Uri.EscapeDataString(search)}";
        using var downstream = await SendAsync(HttpMethod.Get, path, null, ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        var users = await ReadJsonArrayAsync(downstream, ct);
        return AdminOperationResult.Json(new { items = users.Select(MapUserOption).ToArray() }, (int)downstream.StatusCode);
    }

    /// <summary>
    /// Adds and removes (below) send only userId in the body, with the role id in the path. Success
    /// returns an empty result with the downstream status.
    /// </summary>
    private async Task<AdminOperationResult> AddRoleDirectUserAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        var roleId = GetRequiredGuid(request.Body, "roleId");
        var userId = GetRequiredGuid(request.Body, "userId");
        using var downstream = await SendAsync(
            HttpMethod.Post,
            $"{RolesPath}/{roleId:D}/direct-users/add",
            new { userId },
            ct);
        return downstream.IsSuccessStatusCode
            ? AdminOperationResult.NoContent((int)downstream.StatusCode)
            : await CreateErrorResultAsync(downstream, ct);
    }

    private async Task<AdminOperationResult> RemoveRoleDirectUserAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        var roleId = GetRequiredGuid(request.Body, "roleId");
        var userId = GetRequiredGuid(request.Body, "userId");
        using var downstream = await SendAsync(
            HttpMethod.Post,
            $"{RolesPath}/{roleId:D}/direct-users/remove",
            new { userId },
            ct);
        return downstream.IsSuccessStatusCode
            ? AdminOperationResult.NoContent((int)downstream.StatusCode)
            : await CreateErrorResultAsync(downstream, ct);
    }

    /// <summary>
    /// Posts the role's full set of manual users and org units in one call. An absent or malformed
    /// array is sent as empty, because GetGuidArray returns [] in those cases.
    /// </summary>
    private async Task<AdminOperationResult> UpdateRoleCompositionAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        var roleId = GetRequiredGuid(request.Body, "roleId");
        // Invalid, empty and repeated GUIDs are dropped before sending; see GetGuidArray.
        var manualUserIds = GetGuidArray(request.Body, "manualUserIds");
        var orgUnitIds = GetGuidArray(request.Body, "orgUnitIds");

        using var downstream = await SendAsync(
            HttpMethod.Post,
            $"{RolesPath}/{roleId:D}/update-composition",
            new
            {
                manualUserIds,
                orgUnitIds
            },
            ct);
        return downstream.IsSuccessStatusCode
            ? AdminOperationResult.NoContent((int)downstream.StatusCode)
            : await CreateErrorResultAsync(downstream, ct);
    }

    /// <summary>
    /// The search is applied to the combined "role — path" title, so it matches either the role
    /// name or the org unit path.
    /// </summary>
    private async Task<AdminOperationResult> SearchRoleBindingsAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        using var downstream = await SendAsync(HttpMethod.Get, $"{RolesPath}/bindings", null, ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        var search = GetOptionalString(request.Body, "search");
        var bindings = (await ReadJsonArrayAsync(downstream, ct))
            .Select(MapBinding)
            .Where(binding => Contains(binding.title, search))
            .OrderBy(binding => binding.title, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        return AdminOperationResult.Json(new { items = bindings }, (int)downstream.StatusCode);
    }

    private async Task<AdminOperationResult> GetRoleBindingAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        // Bindings have no id of their own downstream; the id is rebuilt by MapBinding for each
        // binding and compared here.
        var bindingId = GetRequiredString(request.Body, "bindingId");
        using var downstream = await SendAsync(HttpMethod.Get, $"{RolesPath}/bindings", null, ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        var mappedBindings = (await ReadJsonArrayAsync(downstream, ct)).Select(MapBinding);
        // The comparison is ordinal and case-sensitive. Ids built with the "N" format are
        // lower-case hex, so a lookup must use the same case.
        var binding = mappedBindings.FirstOrDefault(candidate =>
            string.Equals(candidate.bindingId, bindingId, StringComparison.Ordinal));
        // RoleBindingItem is a record class, so FirstOrDefault returns null when nothing matches,
        // giving the 404 branch.
        return binding is null
            ? NotFound("Привязка роли не найдена.")
            : AdminOperationResult.Json(binding, 200);
    }

    private async Task<AdminOperationResult> CreateRoleBindingAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        var roleId = GetRequiredGuid(request.Body, "roleId");
        var orgUnitId = GetRequiredGuid(request.Body, "orgUnitId");
        using var downstream = await SendAsync(
            HttpMethod.Post,
            $"{RolesPath}/bind",
            new { roleId, orgUnitId },
            ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        // The returned id is built locally from the two input GUIDs, in the same form MapBinding
        // produces, so it can be passed back to getRoleBinding or deleteRoleBinding.
        return AdminOperationResult.Json(new { bindingId = CreateBindingId(roleId, orgUnitId) }, 200);
    }

    private async Task<AdminOperationResult> DeleteRoleBindingAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        // Accepts either a composite bindingId or the separate roleId and orgUnitId. A non-blank
        // bindingId takes precedence, and a malformed one throws in ParseBindingId.
        var bindingId = GetOptionalString(request.Body, "bindingId");
        var (roleId, orgUnitId) = bindingId is null
            ? (GetRequiredGuid(request.Body, "roleId"), GetRequiredGuid(request.Body, "orgUnitId"))
            : ParseBindingId(bindingId);

        using var downstream = await SendAsync(
            HttpMethod.Post,
            $"{RolesPath}/unbind",
            new { roleId, orgUnitId },
            ct);
        return downstream.IsSuccessStatusCode
            ? AdminOperationResult.NoContent((int)downstream.StatusCode)
            : await CreateErrorResultAsync(downstream, ct);
    }

    /// <summary>
    /// Offers only roles whose canBind is a JSON true, filtered by name and ordered by name without
    /// regard to case.
    /// </summary>
    private async Task<AdminOperationResult> LoadRoleOptionsAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        using var downstream = await SendAsync(HttpMethod.Get, RolesPath, null, ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        var search = GetOptionalString(request.Body, "search");
        var roles = (await ReadJsonArrayAsync(downstream, ct))
            .Where(role => GetOptionalBoolean(role, "canBind"))
            .Where(role => Contains(GetRequiredString(role, "name"), search))
            .Select(role => new { id = GetRequiredGuid(role, "id"), name = GetRequiredString(role, "name") })
            .OrderBy(role => role.name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return AdminOperationResult.Json(new { items = roles }, (int)downstream.StatusCode);
    }

    /// <summary>
    /// Filters org units by path, which falls back to the name. The name shown falls back to a
    /// fixed placeholder when missing.
    /// </summary>
    private async Task<AdminOperationResult> LoadOrgUnitOptionsAsync(
        OperationRequest request,
        CancellationToken ct)
    {
        using var downstream = await SendAsync(HttpMethod.Get, $"{RolesPath}/orgUnits", null, ct);
        if (!downstream.IsSuccessStatusCode)
        {
            return await CreateErrorResultAsync(downstream, ct);
        }

        var search = GetOptionalString(request.Body, "search");
        var orgUnits = (await ReadJsonArrayAsync(downstream, ct))
            .Select(orgUnit => new
            {
                id = GetRequiredGuid(orgUnit, "id"),
                name = GetOptionalString(orgUnit, "name") ?? "Без названия",
                path = GetOrgUnitPath(orgUnit)
            })
            .Where(orgUnit => Contains(orgUnit.path, search))
            .OrderBy(orgUnit => orgUnit.path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return AdminOperationResult.Json(new { items = orgUnits }, (int)downstream.StatusCode);
    }

    /// <summary>
    /// The caller owns the returned response and must dispose it; every caller in this file does so
    /// with a using declaration.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        object? content,
        CancellationToken ct)
    {
        // The request message can be disposed once SendAsync returns. The response is separate and
        // stays readable afterwards.
        using var request = new HttpRequestMessage(method, path);
        if (content is not null)
        {
            // Content is set only when a payload is given, so GET calls, which pass null, carry no
            // body.
            request.Content = JsonContent.Create(content);
        }

        // Paths are relative, so they resolve against the BaseAddress of the named client; the
        // client is created per call from the factory.
        var client = httpClientFactory.CreateClient(ButlerAdminConstants.ClientName);
        // ResponseHeadersRead returns once the headers arrive, so the body is read later by
        // ReadJsonAsync or CreateErrorResultAsync while the response is still open.
        return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    /// <summary>
    /// Maps a role holder for the UI. The source labels are translated and joined with commas,
    /// isManual is set when "Manual" is among the sources (ignoring case), and accountType falls
    /// back to a dash.
    /// </summary>
    private static object MapRoleHolder(JsonElement holder) => new
    {
        userId = GetRequiredGuid(holder, "userId"),
        name = GetUserDisplayName(holder, "userId"),
        fullName = GetOptionalString(holder, "fullName"),
        email = GetOptionalString(holder, "email"),
        domainLogin = GetOptionalString(holder, "domainLogin"),
        accountType = GetOptionalString(holder, "accountType") ?? "—",
        sources = string.Join(", ", GetStringArray(holder, "sources").Select(TranslateSource)),
        isManual = GetStringArray(holder, "sources").Contains("Manual", StringComparer.OrdinalIgnoreCase),
        canRemoveManual = GetOptionalBoolean(holder, "canRemoveManual")
    };

    /// <summary>
    /// Maps a user search hit into the same shape the role composition list uses. id and userId
    /// hold the same GUID, and the manual and availability flags are always true.
    /// </summary>
    private static object MapUserOption(JsonElement user)
    {
        var displayName = GetUserDisplayName(user, "id");
        var email = GetOptionalString(user, "email");
        var domainLogin = GetOptionalString(user, "domainLogin");
        return new
        {
            id = GetRequiredGuid(user, "id"),
            userId = GetRequiredGuid(user, "id"),
            name = displayName,
            fullName = GetOptionalString(user, "fullName"),
            email,
            domainLogin,
            description = string.IsNullOrWhiteSpace(email)
                ? GetRequiredGuid(user, "id").ToString()
                : $"{email} · {GetRequiredGuid(user, "id")}",
            isManual = true,
            source = TranslateSource("Manual"),
            canRemoveManual = true,
            isAvailable = true
        };
    }

    /// <summary>
    /// Builds a label that tells apart users with the same name. The email is used when present,
    /// otherwise the GUID from the given id property. For example, name "svc" with no email gives
    /// "svc · " followed by the GUID.
    /// </summary>
    private static string GetUserDisplayName(JsonElement user, string idProperty)
    {
        var name = GetRequiredString(user, "name");
        var email = GetOptionalString(user, "email");
        var id = string.IsNullOrWhiteSpace(email)
            ? GetRequiredGuid(user, idProperty).ToString()
            : email;
        // When the name already equals that identifier, ignoring case, it is shown only once.
        return string.Equals(name, id, StringComparison.OrdinalIgnoreCase) ? name : $"{name} · {id}";
    }

    /// <summary>
    /// Only the three known source codes are translated; any other code is returned unchanged.
    /// </summary>
    private static string TranslateSource(string source) => source switch
    {
        "Manual" => "Вручную",
        "Organization" => "Оргструктура",
        "Seed" => "Конфигурация",
        _ => source
    };

    /// <summary>
    /// Flattens a downstream binding into one row. The title is "role name — org unit path" and the
    /// id comes from CreateBindingId; a missing roleInfo or orgUnitInfo object throws.
    /// </summary>
    private static RoleBindingItem MapBinding(JsonElement binding)
    {
        var role = GetRequiredObject(binding, "roleInfo");
        var orgUnit = GetRequiredObject(binding, "orgUnitInfo");
        var roleId = GetRequiredGuid(role, "id");
        var orgUnitId = GetRequiredGuid(orgUnit, "id");
        var roleName = GetRequiredString(role, "name");
        var path = GetOrgUnitPath(orgUnit);
        return new RoleBindingItem(CreateBindingId(roleId, orgUnitId), $"{roleName} — {path}", roleId, roleName, orgUnitId, path);
    }

    /// <summary>
    /// Two 32-character "N" GUIDs joined by a hyphen make a 65-character id, with the hyphen at
    /// index 32; ParseBindingId relies on that layout.
    /// </summary>
    private static string CreateBindingId(Guid roleId, Guid orgUnitId) => $"{roleId:N}-{orgUnitId:N}";

    /// <summary>
    /// Reverses CreateBindingId: the length must be 65, there must be a hyphen at index 32, and
    /// both halves must parse as "N" GUIDs. Anything else throws.
    /// </summary>
    private static (Guid RoleId, Guid OrgUnitId) ParseBindingId(string bindingId)
    {
        if (bindingId.Length == 65 &&
            bindingId[32] == '-' &&
            Guid.TryParseExact(bindingId[..32], "N", out var roleId) &&
            Guid.TryParseExact(bindingId[33..], "N", out var orgUnitId))
        {
            return (roleId, orgUnitId);
        }

        throw new InvalidOperationException("Некорректный идентификатор привязки роли.");
    }

    /// <summary>
    /// Uses the org unit's path, then its name, then a fixed placeholder, so the result is never
    /// null.
    /// </summary>
    private static string GetOrgUnitPath(JsonElement orgUnit) =>
        GetOptionalString(orgUnit, "path") ?? GetOptionalString(orgUnit, "name") ?? "Без названия";

    /// <summary>
    /// Property names are lower-case to match the anonymous result objects used elsewhere in this
    /// handler.
    /// </summary>
    private sealed record RoleBindingItem(
        string bindingId,
        string title,
        Guid roleId,
        string roleName,
        Guid orgUnitId,
        string orgUnitPath);

    /// <summary>
    /// A null search matches everything. Blank searches arrive as null because GetOptionalString
    /// discards them; matching ignores case.
    /// </summary>
    private static bool Contains(string value, string? search) =>
        search is null || value.Contains(search, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a 404 JSON result with a single Message field, the same field name
    /// CreateErrorResultAsync uses for its fallback payloads.
    /// </summary>
    private static AdminOperationResult NotFound(string message) =>
        AdminOperationResult.Json(new { Message = message }, 404);

    /// <summary>
    /// Takes the first available identity in this order: the "user_id" claim, the standard name
    /// identifier claim, the identity name, and finally "unknown".
    /// </summary>
    private static string GetActorId(Microsoft.AspNetCore.Http.HttpContext context)
    {
        return context.User.FindFirst("user_id")?.Value ??
               context.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ??
               context.User.Identity?.Name ??
               "unknown";
    }

    /// <summary>
    /// Builds the audit target from raw body fields without validating them, so it does not throw
    /// on a bad or missing body; missing values become descriptive placeholders.
    /// </summary>
    private static string GetAuditTarget(string operationId, JsonElement? body)
    {
        return operationId switch
        {
            "searchSystemAccounts" => "all-system-accounts",
            "createSystemAccount" => GetOptionalString(body, "userName") ?? "unknown-account",
            "deleteSystemAccount" or "getSystemAccount" => GetOptionalString(body, "accountId") ?? "unknown-account",
            "searchRoles" or "loadRoleOptions" => "all-roles",
            "loadUserOptions" => "all-users",
            "loadRoleDirectUsers" or "loadRoleBindings" or "loadRoleSystemAccounts" => GetOptionalString(body, "roleId") ?? "unknown-role",
            "loadRoleBindingUsers" => $"{GetOptionalString(body, "roleId") ?? "unknown-role"}/{GetOptionalString(body, "orgUnitId") ?? "unknown-org-unit"}",
            "removeRoleDirectUser" or "addRoleDirectUser" => $"{GetOptionalString(body, "roleId") ?? "unknown-role"}/{GetOptionalString(body, "userId") ?? "unknown-user"}",
            "updateRoleComposition" => GetOptionalString(body, "roleId") ?? "unknown-role",
            "searchRoleBindings" => "all-role-bindings",
            "loadOrgUnitOptions" => "all-org-units",
            "createRole" => GetOptionalString(body, "name") ?? "unknown-role",
            "deleteRole" or "getRole" => GetOptionalString(body, "roleId") ?? "unknown-role",
            "deleteRoleBinding" or "getRoleBinding" => GetOptionalString(body, "bindingId") ?? "unknown-binding",
            "createRoleBinding" => $"{GetOptionalString(body, "roleId") ?? "unknown-role"}/{GetOptionalString(body, "orgUnitId") ?? "unknown-org-unit"}",
            _ when operationId.StartsWith("integration.", StringComparison.Ordinal) =>
                $"{GetOptionalString(body, "clientId") ?? "all-integration-clients"}/{GetOptionalString(body, "tokenId") ?? "all-tokens"}",
            _ when operationId.StartsWith("oidcAllowlist.", StringComparison.Ordinal) =>
                GetOptionalString(body, "personId") ?? "oidc-allowlist",
            _ => "unknown"
        };
    }

    /// <summary>
    /// Reads the status from the two known result types; any other result type is logged as 200.
    /// </summary>
    private static int GetStatusCode(AdminOperationResult result)
    {
        return result switch
        {
            AdminJsonResult jsonResult => jsonResult.StatusCode,
            AdminEmptyResult emptyResult => emptyResult.StatusCode,
            _ => 200
        };
    }

    /// <summary>
    /// The element is cloned because the JsonDocument that owns its memory is disposed when the
    /// method returns.
    /// </summary>
    private static async Task<JsonElement> ReadJsonAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Non-array replies throw, so list endpoints that return an object surface as exceptions
    /// rather than as error results.
    /// </summary>
    private static async Task<JsonElement[]> ReadJsonArrayAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        var root = await ReadJsonAsync(response, ct);
        if(root.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("Butler returned an invalid array response.");
        return root.EnumerateArray().Select(item => item.Clone()).ToArray();
    }

    /// <summary>
    /// Forwards a downstream failure with its status. An empty body becomes a generic message, a
    /// JSON body is passed through, and non-JSON text is wrapped as { Message }.
    /// </summary>
    private static async Task<AdminOperationResult> CreateErrorResultAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        var content = await response.Content.ReadAsStringAsync(ct);
        object payload;
        if(string.IsNullOrWhiteSpace(content)) payload = new { Message = $"Butler returned HTTP {(int)response.StatusCode}." };
        else
        {
            try
            {
                using var document = JsonDocument.Parse(content);
                payload = document.RootElement.Clone();
            }
            catch(JsonException) { payload = new { Message = content }; }
        }

        return AdminOperationResult.Json(payload, (int)response.StatusCode);
    }

    /// <summary>
    /// Property names are matched without regard to case, and the first match whose value is an
    /// object is returned. A same-named non-object value is skipped, and if nothing qualifies this
    /// throws.
    /// </summary>
    private static JsonElement GetRequiredObject(JsonElement body, string property)
    {
        foreach(var item in body.EnumerateObject())
            if(string.Equals(item.Name, property, StringComparison.OrdinalIgnoreCase) &&
               item.Value.ValueKind == JsonValueKind.Object)
                return item.Value;
        throw new InvalidOperationException($"Поле '{property}' обязательно.");
    }

    /// <summary>
    /// Parsing goes through GetRequiredString, so a numeric value arrives as raw text and fails to
    /// parse. Guid.Empty is rejected just like an invalid value.
    /// </summary>
    private static Guid GetRequiredGuid(JsonElement? body, string property) =>
        Guid.TryParse(GetRequiredString(body, property), out var value) && value != Guid.Empty
            ? value
            : throw new InvalidOperationException($"Поле '{property}' должно быть валидным GUID.");

    /// <summary>
    /// Blank strings count as missing, because GetOptionalString returns null for them.
    /// </summary>
    private static string GetRequiredString(JsonElement? body, string property) =>
        GetOptionalString(body, property) ??
        throw new InvalidOperationException($"Поле '{property}' обязательно.");

    /// <summary>
    /// Returns the first usable value among properties named like the argument, ignoring case.
    /// Strings are trimmed and blanks become null; numbers and booleans come back as raw JSON text,
    /// for example 42 gives "42" and true gives "true".
    /// </summary>
    private static string? GetOptionalString(JsonElement? body, string property)
    {
        if (body is not { ValueKind: JsonValueKind.Object })
        {
            return null;
        }

        foreach (var item in body.Value.EnumerateObject())
        {
            if (!string.Equals(item.Name, property, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (item.Value.ValueKind == JsonValueKind.String)
            {
                // Once a same-named string is found, its value decides the result, even when
                // blank.
                var value = item.Value.GetString()?.Trim();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }

            // Null, object and array values fall through, so the loop keeps looking for a later
            // property with the same name.
            switch (item.Value.ValueKind)
            {
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return item.Value.GetRawText();
            }
        }

        return null;
    }

    /// <summary>
    /// Only real JSON booleans count. A missing field, a non-object body or a string such as "true"
    /// all give false.
    /// </summary>
    private static bool GetOptionalBoolean(JsonElement? body, string property)
    {
        if (body is not { ValueKind: JsonValueKind.Object })
        {
            return false;
        }

        foreach (var item in body.Value.EnumerateObject())
        {
            if (string.Equals(item.Name, property, StringComparison.OrdinalIgnoreCase) &&
                item.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return item.Value.GetBoolean();
            }
        }

        return false;
    }

    /// <summary>
    /// The first property with the matching name decides: a non-array gives an empty array, and
    /// inside an array non-string and blank entries are dropped.
    /// </summary>
    private static string[] GetStringArray(JsonElement body, string property)
    {
        foreach (var item in body.EnumerateObject())
        {
            if (!string.Equals(item.Name, property, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return item.Value.ValueKind == JsonValueKind.Array
                ? item.Value.EnumerateArray()
                    .Where(value => value.ValueKind == JsonValueKind.String)
                    .Select(value => value.GetString())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Cast<string>()
                    .ToArray()
                : [];
        }

        return [];
    }

    /// <summary>
    /// Non-string or unparsable entries map to Guid.Empty and are then filtered out together with
    /// real empty GUIDs. Distinct keeps the first occurrence, so ["x", g, g] gives [g].
    /// </summary>
    private static Guid[] GetGuidArray(JsonElement? body, string property)
    {
        if (body is not { ValueKind: JsonValueKind.Object })
        {
            return [];
        }

        foreach (var item in body.Value.EnumerateObject())
        {
            if (!string.Equals(item.Name, property, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return item.Value.ValueKind == JsonValueKind.Array
                ? item.Value.EnumerateArray()
                    .Select(value => value.ValueKind == JsonValueKind.String &&
                                     Guid.TryParse(value.GetString(), out var id)
                        ? id
                        : Guid.Empty)
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .ToArray()
                : [];
        }

        return [];
    }
}
