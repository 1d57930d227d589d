/*
 * Defines the integration OAuth client part of the system-account screen and the service that
 * carries out its actions. The manifest declares each integration.* action as a POST to
 * /site/api/v1/integrationClients/{verb}. ExecuteAsync, called from ButlerAdminOperationHandler,
 * sends the request body to that same path through a named HttpClient. The response comes back as
 * JSON with the upstream status code. Search and tokens results are reshaped into the item fields
 * the screen binds, while the other verbs pass through unchanged.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Solo.Admin.SDK.Builders;
using Solo.Admin.SDK.OperationResults;
using Solo.Admin.SDK.Records;

namespace Solo.Butler.Admin;

internal static class IntegrationTokenAdminManifest
{
    /// <summary>
    /// Field names here must match the JSON that ExecuteAsync returns: id, name, clientId, summary,
    /// search and active for clients, and id, name, description, createdAt and active for tokens.
    /// The active flag drives the tabs, limits deactivate and issue to active clients, and marks
    /// which tokens can be revoked. Issue shows accessToken as a one-time secret and reloads on
    /// success, and the audience select is filled from integration.audiences.
    /// </summary>
    internal static void Configure(CollectionScreenBuilder screen) => screen
        .WithDescription("Отдельные клиенты 1С, Solo и импортера. Ротация допускает несколько активных токенов; отзыв применяется в течение 30 секунд.")
        .WithActions("integration.search", "integration.get", "integration.create", "integration.deactivate")
        .WithItems("items", "id", "name", "clientId", "search")
        .WithBooleanTabs("active", "Активные", "Отключённые", "Активных клиентов нет", "Отключённых клиентов нет")
        .AddListField("summary")
        .WithCreatedItem("id")
        .WithLabels("Создать клиента", "Отключить клиента", "Отключить клиента и отозвать все его токены?", "Интеграционные клиенты не созданы")
        .WithDeleteAvailabilityProperty("active")
        .AddDetailField("clientId", "OAuth client_id", "—")
        .AddDetailField("name", "Название", "—")
        .AddDetailField("active", "Активен", "—")
        .AddDetailField("audience", "Назначение", "—")
        .AddDetailField("scope", "Scope", "—")
        .WithDetailActions("integration.issue", "integration.revokeAll")
        .AddPreviewSection("tokens", "Токены", section => section
            .WithLoadAction("integration.tokens", "clientId")
            .WithItems("items", "id", "name", "Токены не выпущены")
            .WithCompactItem("description", "createdAt")
            .WithBooleanTabs("active", "Активные", "Неактивные", "Активных токенов нет", "Неактивных токенов нет", "active"))
        .WithEditor("Токены клиента", "Отозвать отдельный токен", editor => editor.AddSection("tokens", "Токены", section => section
            .WithLoadAction("integration.tokens", "clientId")
            .WithItems("items", "id", "name", "Токены не выпущены")
            .WithCompactItem("description", "createdAt")
            .WithBooleanTabs("active", "Активные", "Неактивные", "Активных токенов нет", "Неактивных токенов нет", "active")
            .WithDeleteAction("integration.revoke", "tokenId", "active")))
        .AddAction("integration.audiences", "Назначения", action => action.AsButton().WithTransport("POST", "/site/api/v1/integrationClients/audiences").WithResponseKind("Json"))
        .AddAction("integration.search", "Найти", action => action.AsButton().WithTransport("POST", "/site/api/v1/integrationClients/search").WithResponseKind("Json"))
        .AddAction("integration.get", "Открыть", action => action.AsButton().WithTransport("POST", "/site/api/v1/integrationClients/get").WithResponseKind("Json"))
        .AddAction("integration.create", "Создать клиента", action => action.WithTransport("POST", "/site/api/v1/integrationClients/create").WithResponseKind("Json")
            .WithInlineForm(form => form.WithSubmitLabel("Создать")
                .AddField("name", "Text", "Название", field => field.WithAttention(true))
                .AddField("audience", "Select", "Назначение", field => field.WithAttention(true).WithDropdownOptions("integration.audiences", true))))
        .AddAction("integration.issue", "Выпустить токен", action => action.WithTransport("POST", "/site/api/v1/integrationClients/issue").WithResponseKind("Json").WithAvailabilityProperty("active").WithOneTimeSecret("accessToken").ReloadOnSuccess()
            .WithInlineForm(form => form.WithSubmitLabel("Выпустить").AddField("name", "Text", "Название выпуска", field => field.WithAttention(true))))
        .AddAction("integration.tokens", "Токены", action => action.AsButton().WithTransport("POST", "/site/api/v1/integrationClients/tokens").WithResponseKind("Json"))
        .AddAction("integration.revoke", "Отозвать токен", action => action.AsButton().WithTransport("POST", "/site/api/v1/integrationClients/revoke").WithConfirmation("Отозвать выбранный токен? Доступ прекратится в течение 30 секунд.").WithResponseKind("Json"))
        .AddAction("integration.revokeAll", "Отозвать все токены", action => action.AsButton().WithTransport("POST", "/site/api/v1/integrationClients/revokeAll").WithConfirmation("Отозвать все токены этого клиента? Другие клиенты продолжат работать.").ReloadOnSuccess().WithResponseKind("Json"))
        .AddAction("integration.deactivate", "Отключить", action => action.AsButton().WithTransport("POST", "/site/api/v1/integrationClients/deactivate").WithResponseKind("Json"));
}

/// <summary>
/// Takes integration.* actions from the operation handler and forwards them to Butler's integration
/// client endpoints through the IHttpClientFactory client named ClientName.
/// </summary>
internal sealed class IntegrationTokenAdminOperations(IHttpClientFactory clients)
{
    /// <summary>
    /// Must equal the name registered in AddButlerAdmin, which supplies the base address and the
    /// admin access token.
    /// </summary>
    internal const string ClientName = "Solo.Butler.Admin.IntegrationTokens";
    internal async Task<AdminOperationResult> ExecuteAsync(
        string action,
        OperationRequest operation,
        CancellationToken ct)
    {
        // Strips the 12-character integration. prefix, which the caller has already checked; for
        // example, integration.revokeAll gives revokeAll.
        var verb = action["integration.".Length..];
        // Only these nine verbs are placed into the request path. Any other suffix throws before a
        // header is set or a request is sent.
        if (verb is not ("search" or "get" or "create" or "issue" or "tokens" or "revoke" or "revokeAll" or "deactivate" or "audiences"))
        {
            throw new InvalidOperationException("Неизвестная операция интеграционных токенов.");
        }

        // Marks this response as not to be stored or cached, since issue responses carry the
        // accessToken that the manifest shows only once.
        operation.HttpContext.Response.Headers.CacheControl = "no-store";
        operation.HttpContext.Response.Headers.Pragma = "no-cache";
        // The relative path resolves against the client's BaseAddress. The body is sent unchanged
        // as JSON, and a null body is replaced by an empty object {}.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/site/api/v1/integrationClients/{verb}")
        {
            Content = JsonContent.Create(operation.Body
                ?? JsonSerializer.SerializeToElement(new { }))
        };

        using var response = await clients.CreateClient(ClientName).SendAsync(request, ct);
        // The upstream body is not passed through. The caller gets a short error object with the
        // same status, so a 404 becomes an error text ending "(HTTP 404)." returned with status
        // 404.
        if (!response.IsSuccessStatusCode)
        {
            return AdminOperationResult.Json(
                new { error = $"Butler: операция отклонена (HTTP {(int)response.StatusCode})." },
                (int)response.StatusCode);
        }

        // The whole body is read as text and parsed, so an empty or non-JSON success body makes
        // Parse throw.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        var root = document.RootElement;
        if (verb == "search")
        {
            // Reshapes each client for the list. Summary joins audience and scope, so audience erp
            // and scope read give "erp · read". Search joins name, clientId and audience with
            // newlines as the value for the screen's search field. GetProperty throws if any of
            // these fields is missing.
            var items = root.GetProperty("items").EnumerateArray()
                .Select(client => new
                {
                    id = client.GetProperty("id").GetString(),
                    name = client.GetProperty("name").GetString(),
                    clientId = client.GetProperty("clientId").GetString(),
                    summary = $"{client.GetProperty("audience").GetString()} · {client.GetProperty("scope").GetString()}",
                    active = client.GetProperty("active").GetBoolean(),
                    search = $"{client.GetProperty("name").GetString()}\n{client.GetProperty("clientId").GetString()}\n{client.GetProperty("audience").GetString()}"
                }).ToArray();
            return AdminOperationResult.Json(new { items }, (int)response.StatusCode);
        }

        // Token lists are mapped through TokenMetadata into the fields the token sections bind.
        if (verb == "tokens")
        {
            return AdminOperationResult.Json(
                new { items = root.GetProperty("items").EnumerateArray().Select(TokenMetadata).ToArray() },
                (int)response.StatusCode);
        }

        // Clone copies the root out of the document, which is disposed when this method returns.
        return AdminOperationResult.Json(root.Clone(), (int)response.StatusCode);
    }

    /// <summary>
    /// Builds one token row. Id, name and active are required and throw if absent, while createdAt
    /// and revokedAt fall back to null. A false active shows one status text that covers both a
    /// revoked token and a disabled client. The description for id t1 is "ID: t1", with " ·
    /// Отозван: " and the revokedAt value appended when that value is present.
    /// </summary>
    private static object TokenMetadata(JsonElement token)
    {
        var id = token.GetProperty("id").GetString()!;
        var active = token.GetProperty("active").GetBoolean();
        var status = active ? "Активен" : "Отозван / клиент отключён";
        var revokedAt = token.TryGetProperty("revokedAt", out var revoked) ? revoked.GetString() : null;
        return new
        {
            id,
            name = token.GetProperty("name").GetString(),
            active,
            status,
            createdAt = token.TryGetProperty("createdAt", out var createdAt) ? createdAt.GetString() : null,
            revokedAt,
            description = $"ID: {id}" + (revokedAt is null ? "" : $" · Отозван: {revokedAt}")
        };
    }
}
