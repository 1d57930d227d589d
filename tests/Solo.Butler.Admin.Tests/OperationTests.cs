/*
 * Drives each Butler operation end to end through RunAsync and its helpers against the seeded
 * in-process API. The tests check the returned JSON and status codes, the response headers left on
 * the shared HttpContext, and the audit lines captured in Log. Each test builds its own module and
 * in-memory host, and later steps within a test rely on data created by earlier steps. The last
 * test switches to IAdminOperationHandler to check result kinds and which actions it forwards over
 * HTTP.
 */
using Microsoft.Extensions.DependencyInjection;
using Solo.Admin.SDK;
using Solo.Admin.SDK.OperationResults;
using static Solo.Butler.Admin.Tests.ButlerModule;

namespace Solo.Butler.Admin.Tests;

/// <summary>Every operation through the SDK interfaces, against the Butler API stand-in.</summary>
public sealed class OperationTests
{
    [Fact]
    public async Task System_accounts_are_created_with_a_one_time_password_found_read_and_deleted()
    {
        using var module = OnButlerApi();
        var created = await module.JsonAsync("createSystemAccount",
            new { userName = "svc-1c", email = "svc-1c@sun.example", isService = true });
        // The generated password comes back only in the create reply; the headers below keep it
        // from being cached.
        Assert.NotEmpty(created.GetProperty("password").GetString()!);
        Assert.Equal("no-store", module.Context.Response.Headers.CacheControl.ToString());
        Assert.Equal("no-cache", module.Context.Response.Headers.Pragma.ToString());
        // A second account is created with a domain login and without isService, to compare how
        // the two are typed.
        await module.JsonAsync("createSystemAccount", new { userName = "import", domainLogin = "SUN\\import" });

        var accountId = created.GetProperty("accountId").GetString();
        // Exactly two entries means the seed adds no system accounts; the account without
        // isService is listed as Integration.
        Assert.Equal(["Service", "Integration"], Strings(await module.ItemsAsync("searchSystemAccounts"), "type"));
        Assert.Equal("svc-1c", (await module.JsonAsync("getSystemAccount", new { accountId })).GetProperty("userName").GetString());
        Assert.Equal(204, await module.EmptyAsync("deleteSystemAccount", new { accountId }));
        Assert.Equal(["import"], Strings(await module.ItemsAsync("searchSystemAccounts"), "userName"));
        // A missing account comes back as JSON with status 404 rather than as an exception.
        await module.JsonAsync("getSystemAccount", new { accountId }, 404);
    }

    [Fact]
    public async Task Roles_are_listed_sorted_shown_as_a_card_offered_when_bindable_and_deleted()
    {
        using var module = OnButlerApi();
        var roleId = await module.CreateRoleAsync("Операторы");
        await module.CreateRoleAsync("Бухгалтеры");
        // The seeded Auditors role sorts among the two new roles by name.
        Assert.Equal(["Аудиторы", "Бухгалтеры", "Операторы"], Strings(await module.ItemsAsync("searchRoles"), "name"));
        // The role options leave out Auditors, which matches canBind being false for it below.
        Assert.Equal(["Бухгалтеры", "Операторы"], Strings(await module.ItemsAsync("loadRoleOptions"), "name"));

        // One direct user and one binding give the counts 1, 1 and 0 checked on the card and
        // inside the deleteConfirmation text.
        await module.EmptyAsync("addRoleDirectUser", new { roleId, userId = Ivan });
        await module.JsonAsync("createRoleBinding", new { roleId, orgUnitId = ItUnit });
        var card = await module.JsonAsync("getRole", new { roleId });
        Assert.Equal("Операторы", card.GetProperty("name").GetString());
        Assert.True(card.GetProperty("canBind").GetBoolean());
        Assert.True(card.GetProperty("canAssignDirectly").GetBoolean());
        Assert.True(card.GetProperty("canDelete").GetBoolean());
        Assert.Equal(1, card.GetProperty("directUserCount").GetInt32());
        Assert.Equal(1, card.GetProperty("bindingCount").GetInt32());
        Assert.Equal(0, card.GetProperty("systemAccountCount").GetInt32());
        Assert.Equal(
            "Удалить роль вместе с привязками: пользователей — 1, подразделений — 1, системных учётных записей — 0?",
            card.GetProperty("deleteConfirmation").GetString());
        Assert.False((await module.JsonAsync("getRole", new { roleId = Auditors })).GetProperty("canBind").GetBoolean());

        // After deletion, getRole answers 404 with a message property.
        Assert.Equal(204, await module.EmptyAsync("deleteRole", new { roleId }));
        Assert.Equal("Роль не найдена.",
            (await module.JsonAsync("getRole", new { roleId }, 404)).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Role_composition_is_loaded_changed_and_replaced()
    {
        using var module = OnButlerApi();
        var roleId = await module.CreateRoleAsync("Операторы");
        // The user search matches exactly one seeded user, and that user is available for
        // assignment.
        var option = Assert.Single((await module.ItemsAsync("loadUserOptions", new { search = "ivan.petrov" })).EnumerateArray());
        Assert.Equal(Ivan, option.GetProperty("userId").GetString());
        Assert.True(option.GetProperty("isAvailable").GetBoolean());
        // A service account is assigned through the same addRoleDirectUser action, but it must
        // appear among system accounts, not among direct users.
        var accountId = (await module.JsonAsync("createSystemAccount", new { userName = "svc-1c", isService = true }))
            .GetProperty("accountId").GetString();

        Assert.Equal(204, await module.EmptyAsync("addRoleDirectUser", new { roleId, userId = Ivan }));
        await module.EmptyAsync("addRoleDirectUser", new { roleId, userId = accountId });
        // The name joins display name and email with " · ", and a manual assignment is marked in
        // sources and isManual.
        var user = Assert.Single((await module.ItemsAsync("loadRoleDirectUsers", new { roleId })).EnumerateArray());
        Assert.Equal("Иван Петров · ivan.petrov@sun.example", user.GetProperty("name").GetString());
        Assert.Equal("Вручную", user.GetProperty("sources").GetString());
        Assert.True(user.GetProperty("isManual").GetBoolean());
        var account = Assert.Single((await module.ItemsAsync("loadRoleSystemAccounts", new { roleId })).EnumerateArray());
        Assert.Equal("Service", account.GetProperty("accountType").GetString());
        Assert.Equal("Вручную", account.GetProperty("sources").GetString());

        // Entries that are not GUIDs are dropped and repeated ones sent once.
        Assert.Equal(204, await module.EmptyAsync("updateRoleComposition",
            new { roleId, manualUserIds = new[] { Anna, "not-a-guid", Anna }, orgUnitIds = new[] { ItUnit } }));
        // The duplicate GUID was sent once and the non-GUID entry dropped, so only one direct user
        // remains.
        Assert.Equal([Anna], Strings(await module.ItemsAsync("loadRoleDirectUsers", new { roleId }), "userId"));
        // The update replaces the whole manual set, so the system account missing from
        // manualUserIds is no longer assigned.
        Assert.Empty((await module.ItemsAsync("loadRoleSystemAccounts", new { roleId })).EnumerateArray());
        Assert.Equal(["Солнечная / ИТ"], Strings(await module.ItemsAsync("loadRoleBindings", new { roleId }), "orgUnitPath"));
        // Binding users are the members of the bound unit, in the order the API returns them.
        Assert.Equal([Ivan, Anna],
            Strings(await module.ItemsAsync("loadRoleBindingUsers", new { roleId, orgUnitId = ItUnit }), "userId"));

        Assert.Equal(204, await module.EmptyAsync("removeRoleDirectUser", new { roleId, userId = Anna }));
        Assert.Empty((await module.ItemsAsync("loadRoleDirectUsers", new { roleId })).EnumerateArray());
    }

    [Fact]
    public async Task Role_bindings_are_created_found_read_and_deleted_by_either_key()
    {
        using var module = OnButlerApi();
        var roleId = await module.CreateRoleAsync("Операторы");
        // Org unit options are the four seeded units, sorted by their full path.
        Assert.Equal(["Солнечная", "Солнечная / Бухгалтерия", "Солнечная / ИТ", "Солнечная / ИТ / Поддержка"],
            Strings(await module.ItemsAsync("loadOrgUnitOptions"), "path"));

        var bindingId = (await module.JsonAsync("createRoleBinding", new { roleId, orgUnitId = ItUnit }))
            .GetProperty("bindingId").GetString();
        // The binding id is the two GUIDs in N format joined by a hyphen; for Auditors and ItUnit
        // that gives 2394a262970b466190689cb0485f0c2e-dfb2a9ff6e3141f89c8fc6cc5c0769fa.
        Assert.Equal($"{Guid.Parse(roleId):N}-{Guid.Parse(ItUnit):N}", bindingId);
        // The title joins role name and unit path with " — ".
        Assert.Equal(["Операторы — Солнечная / ИТ"], Strings(await module.ItemsAsync("searchRoleBindings"), "title"));
        Assert.Equal("Операторы", (await module.JsonAsync("getRoleBinding", new { bindingId })).GetProperty("roleName").GetString());

        Assert.Equal(204, await module.EmptyAsync("deleteRoleBinding", new { bindingId }));
        await module.JsonAsync("getRoleBinding", new { bindingId }, 404);
        // The binding is created again so it can be deleted by the roleId and orgUnitId pair
        // instead of by bindingId.
        await module.JsonAsync("createRoleBinding", new { roleId, orgUnitId = ItUnit });
        Assert.Equal(204, await module.EmptyAsync("deleteRoleBinding", new { roleId, orgUnitId = ItUnit }));
        Assert.Empty((await module.ItemsAsync("searchRoleBindings")).EnumerateArray());
    }

    [Fact]
    public async Task Oidc_allowlist_takes_people_in_and_out_and_is_turned_on()
    {
        using var module = OnButlerApi();
        var person = Assert.Single((await module.ItemsAsync("oidcAllowlist.people", new { search = "anna" })).EnumerateArray());
        Assert.True(person.GetProperty("isAvailable").GetBoolean());
        // Adding a person echoes the personId back.
        Assert.Equal(Anna, (await module.JsonAsync("oidcAllowlist.add", new { personId = Anna })).GetProperty("personId").GetString());
        Assert.Equal("anna.smirnova@sun.example",
            (await module.JsonAsync("oidcAllowlist.get", new { personId = Anna })).GetProperty("email").GetString());
        Assert.True((await module.JsonAsync("oidcAllowlist.setEnabled", new { enabled = true })).GetProperty("enabled").GetBoolean());

        // The allowlist search returns the enabled flag next to its items.
        var list = await module.JsonAsync("oidcAllowlist.search");
        Assert.True(list.GetProperty("enabled").GetBoolean());
        Assert.Equal([Anna], Strings(list.GetProperty("items"), "personId"));
        Assert.Equal(204, await module.EmptyAsync("oidcAllowlist.remove", new { personId = Anna }));
        Assert.Empty((await module.ItemsAsync("oidcAllowlist.search")).EnumerateArray());
    }

    [Fact]
    public async Task Integration_clients_get_tokens_that_are_listed_revoked_and_stop_with_the_client()
    {
        using var module = OnButlerApi();
        // The audiences come through the integration-tokens client, in this order.
        Assert.Equal(["1c", "solo", "importer"], Strings(await module.ItemsAsync("integration.audiences"), "id"));
        var client = await module.JsonAsync("integration.create", new { name = "Обмен 1С", audience = "1c" });
        var clientId = client.GetProperty("id").GetString();
        // The scope is "butler.integration." followed by the audience, so audience 1c gives
        // butler.integration.1c.
        Assert.Equal("butler.integration.1c", client.GetProperty("scope").GetString());
        var row = Assert.Single((await module.ItemsAsync("integration.search")).EnumerateArray());
        // The search text joins name, clientId and audience with newlines.
        Assert.Equal($"Обмен 1С\n{client.GetProperty("clientId")}\n1c", row.GetProperty("search").GetString());
        Assert.Equal(client.GetProperty("clientId").GetString(), row.GetProperty("clientId").GetString());
        Assert.Equal("1c · butler.integration.1c", row.GetProperty("summary").GetString());
        Assert.Equal("Обмен 1С", (await module.JsonAsync("integration.get", new { clientId })).GetProperty("name").GetString());

        var first = await module.JsonAsync("integration.issue", new { clientId, name = "основной" });
        // The access token is shown only in the issue reply, which also sets Cache-Control to
        // no-store.
        Assert.NotEmpty(first.GetProperty("accessToken").GetString()!);
        Assert.Equal("no-store", module.Context.Response.Headers.CacheControl.ToString());
        await module.JsonAsync("integration.issue", new { clientId, name = "резервный" });
        var firstId = first.GetProperty("id").GetString();
        // Revoking a token returns it with active set to false.
        Assert.False((await module.JsonAsync("integration.revoke", new { tokenId = firstId })).GetProperty("active").GetBoolean());
        var tokens = await module.ItemsAsync("integration.tokens", new { clientId });
        Assert.Equal(["Отозван / клиент отключён", "Активен"], Strings(tokens, "status"));
        // Only a revoked token's description carries the revocation time, which varies, hence
        // StartsWith.
        Assert.StartsWith($"ID: {firstId} · Отозван: ", tokens[0].GetProperty("description").GetString());
        Assert.Equal($"ID: {tokens[1].GetProperty("id")}", tokens[1].GetProperty("description").GetString());

        // Of the two tokens issued, one was already revoked, so revokeAll reports 1.
        Assert.Equal(1, (await module.JsonAsync("integration.revokeAll", new { clientId })).GetProperty("revoked").GetInt32());
        Assert.False((await module.JsonAsync("integration.deactivate", new { clientId })).GetProperty("active").GetBoolean());
        // Issuing for a deactivated client gives JSON with status 409 and an error text, not an
        // exception.
        Assert.Equal("Butler: операция отклонена (HTTP 409).",
            (await module.JsonAsync("integration.issue", new { clientId, name = "поздний" }, 409)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Each_operation_is_audited_when_it_starts_and_when_it_ends_or_fails()
    {
        using var module = OnButlerApi();
        // A random GUID that is in no seeded data, so getRole answers 404.
        var missing = Guid.NewGuid();
        await module.CreateRoleAsync("Операторы");
        await module.JsonAsync("getRole", new { roleId = missing }, 404);
        // The non-GUID id throws; the audit line for the start is still written before the
        // failure.
        await module.FailureAsync("deleteRole", new { roleId = "x" });

        // The target is the role name for createRole and the roleId otherwise; a 404 reply counts
        // as completed, and only a thrown error is logged as failed.
        Assert.Equal(
        [
            "Butler admin operation createRole started by user admin-7 for Операторы",
            "Butler admin operation createRole completed by user admin-7 for Операторы with HTTP 200",
            $"Butler admin operation getRole started by user admin-7 for {missing}",
            $"Butler admin operation getRole completed by user admin-7 for {missing} with HTTP 404",
            "Butler admin operation deleteRole started by user admin-7 for x",
            "Butler admin operation deleteRole failed for user admin-7 and target x"
        ], module.Log.Where(line => line.StartsWith("Butler admin operation")));
    }

    [Fact]
    public async Task App_operations_give_result_kinds_forward_integration_and_reject_unknown_ids()
    {
        using var module = OnButlerApi();
        var app = module.Services.GetRequiredService<IAdminOperationHandler>();
        // These actions return a kind result from IAdminOperationHandler without calling the API.
        async Task<AdminKindResult> KindAsync(string actionId, object? body = null) =>
            Assert.IsType<AdminKindResult>(await app.HandleAsync(module.Request(actionId, body), default));

        Assert.Equal("CollectionPage", (await KindAsync("searchSystemAccounts")).Kind);
        Assert.Equal("Detail", (await KindAsync("getRoleBinding")).Kind);
        Assert.Equal("Created", (await KindAsync("createRole")).Kind);
        Assert.Equal("OptionsPage", (await KindAsync("loadUserOptions")).Kind);
        Assert.Equal("OptionsPage", (await KindAsync("loadRoleBindings")).Kind);
        Assert.Equal("SuccessfulChange", (await KindAsync("updateRoleComposition")).Kind);
        // The reason is taken from the body when it is a string; a number gives a null Reason, as
        // the next line shows.
        var deleted = await KindAsync("deleteRoleBinding", new { bindingId = "b", reason = "устарела" });
        Assert.Equal(("DeleteResult", "deleteRoleBinding", "устарела"), (deleted.Kind, deleted.ActionId, deleted.Reason));
        Assert.Null((await KindAsync("deleteSystemAccount", new { reason = 5 })).Reason);
        // None of the kind results above sent an HTTP request.
        Assert.Empty(module.Requests);

        // integration.audiences is forwarded over HTTP and returns JSON, adding exactly one
        // request.
        var audiences = Assert.IsType<AdminJsonResult>(await app.HandleAsync(module.Request("integration.audiences"), default));
        Assert.Equal(200, audiences.StatusCode);
        Assert.Single(module.Requests);
        // The app handler rejects oidcAllowlist.search, which IOperationHandler serves.
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(
            () => app.HandleAsync(module.Request("oidcAllowlist.search"), default).AsTask());
        Assert.Equal("Неизвестная административная операция Butler", unknown.Message);
    }
}
