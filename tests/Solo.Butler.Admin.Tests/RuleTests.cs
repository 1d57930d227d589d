/*
 * Pins down the rules the operations rely on, mostly with Answering modules so that each case can
 * check the message and confirm that no request went out. Error replies, non-array replies,
 * unknown actions, required fields, GUID checks and binding-id format are each covered by fixed
 * inputs. Two tests run against the seeded in-process API to check how display names are built and
 * that search is case-insensitive.
 */
using System.Net;
using System.Text.Json;
using static Solo.Butler.Admin.Tests.ButlerModule;

namespace Solo.Butler.Admin.Tests;

/// <summary>The rules that the operations rest on.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// A JSON error body passes through unchanged, a text body is wrapped in message, and an empty
    /// body gets a generated message; the status is kept in every case.
    /// </summary>
    [Theory]
    [InlineData(409, "{\"code\":\"conflict\"}", "application/json", "{\"code\":\"conflict\"}")]
    [InlineData(502, "upstream down", "text/plain", "{\"message\":\"upstream down\"}")]
    [InlineData(503, "", "text/plain", "{\"message\":\"Butler returned HTTP 503.\"}")]
    public async Task Downstream_errors_pass_through_with_their_status(int status, string body, string mediaType, string expected)
    {
        using var module = Answering((HttpStatusCode)status, body, mediaType);
        Assert.Equal(expected, (await module.JsonAsync("searchSystemAccounts", status: status)).GetRawText());
    }

    [Fact]
    public async Task A_reply_that_is_not_an_array_fails_the_operation()
    {
        using var module = Answering(HttpStatusCode.OK, "{}");
        // A 200 reply holding an object instead of an array makes the operation throw.
        Assert.Equal("Butler returned an invalid array response.", await module.FailureAsync("searchRoles"));
    }

    /// <summary>
    /// Plain actions, integration actions and allowlist actions each have their own rejection
    /// message.
    /// </summary>
    [Theory]
    [InlineData("renameRole", "Unsupported Butler admin action 'renameRole'.")]
    [InlineData("integration.rotate", "Неизвестная операция интеграционных токенов.")]
    [InlineData("oidcAllowlist.clear", "Unsupported OIDC allowlist action 'oidcAllowlist.clear'.")]
    public async Task Unknown_actions_and_verbs_are_rejected_before_any_http_call(string actionId, string message)
    {
        using var module = Answering(HttpStatusCode.OK);
        Assert.Equal(message, await module.FailureAsync(actionId));
        Assert.Empty(module.Requests);
    }

    /// <summary>
    /// A whitespace-only value counts as missing, and a number where a GUID is expected is rejected
    /// like malformed text.
    /// </summary>
    [Theory]
    [InlineData("createSystemAccount", null, "Request body is required.")]
    [InlineData("createSystemAccount", "{\"email\":\"a@sun.example\"}", "Поле 'userName' обязательно.")]
    [InlineData("getSystemAccount", "{\"accountId\":\"  \"}", "Поле 'accountId' обязательно.")]
    [InlineData("getRole", "{\"roleId\":\"nope\"}", "Поле 'roleId' должно быть валидным GUID.")]
    [InlineData("deleteRole", "{\"roleId\":\"00000000-0000-0000-0000-000000000000\"}", "Поле 'roleId' должно быть валидным GUID.")]
    [InlineData("addRoleDirectUser", "{\"roleId\":\"" + Auditors + "\",\"userId\":5}", "Поле 'userId' должно быть валидным GUID.")]
    public async Task Required_fields_and_guids_are_checked_before_any_http_call(string actionId, string? body, string message)
    {
        using var module = Answering(HttpStatusCode.OK);
        // The parsed JsonElement is passed as the body object, and Request serializes it again
        // unchanged.
        Assert.Equal(message, await module.FailureAsync(actionId, body is null ? null : JsonDocument.Parse(body).RootElement));
        Assert.Empty(module.Requests);
    }

    /// <summary>
    /// Rejected: two hyphenated GUIDs instead of N format, an underscore separator, and a missing
    /// second half.
    /// </summary>
    [Theory]
    [InlineData(Auditors + "-" + ItUnit)]
    [InlineData("2394a262970b466190689cb0485f0c2e_dfb2a9ff6e3141f8c9f6c9f6c9f6c9f6")]
    [InlineData("2394a262970b466190689cb0485f0c2e-")]
    public async Task Binding_ids_are_two_n_guids_joined_by_a_hyphen(string bindingId)
    {
        // The canned reply is 204, so only a check made before sending can produce this failure.
        using var module = Answering(HttpStatusCode.NoContent);
        Assert.Equal("Некорректный идентификатор привязки роли.", await module.FailureAsync("deleteRoleBinding", new { bindingId }));
        Assert.Empty(module.Requests);
    }

    [Fact]
    public async Task Display_name_is_the_name_with_the_email_or_else_the_id()
    {
        using var module = OnButlerApi();
        // The account's userName equals its email apart from case.
        await module.JsonAsync("createSystemAccount", new { userName = "svc@sun.example", email = "SVC@sun.example" });
        var names = Strings(await module.ItemsAsync("loadUserOptions"), "name");

        // A user with an email is shown as name · email, a user without one as name · id, and a
        // name that already equals the email case-insensitively is shown alone.
        Assert.Contains("Иван Петров · ivan.petrov@sun.example", names);
        Assert.Contains($"Олег Кузнецов · {Oleg}", names);
        Assert.Contains("svc@sun.example", names);
    }

    [Fact]
    public async Task Search_filters_ignore_case()
    {
        using var module = OnButlerApi();
        var roleId = await module.CreateRoleAsync("Операторы");
        await module.JsonAsync("createRoleBinding", new { roleId, orgUnitId = ItUnit });

        // Case-insensitive matching also holds for Cyrillic letters.
        Assert.Equal(["Операторы"], Strings(await module.ItemsAsync("searchRoles", new { search = "ОПЕР" }), "name"));
        Assert.Equal(["Операторы"], Strings(await module.ItemsAsync("loadRoleOptions", new { search = "опер" }), "name"));
        Assert.Single((await module.ItemsAsync("searchRoleBindings", new { search = "солнечная / ит" })).EnumerateArray());
        // Path search matches a substring, so both the unit and its child unit are returned.
        Assert.Equal(["Солнечная / ИТ", "Солнечная / ИТ / Поддержка"],
            Strings(await module.ItemsAsync("loadOrgUnitOptions", new { search = "ит" }), "path"));
    }
}
