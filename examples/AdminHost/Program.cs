// Example admin host: stands in for the admin host that loads the Butler admin module. It does only
// the host's part: options, AddButlerAdmin, the manifest routes and the operation routes.
using System.Text.Json;
using Solo.Admin.SDK;
using Solo.Admin.SDK.Definitions;
using Solo.Admin.SDK.OperationResults;
using Solo.Admin.SDK.Records;
using Solo.Butler.Admin;
using Solo.Butler.Options;

var builder = WebApplication.CreateBuilder(args);
// A missing "Butler" section makes Get return null, so a default ButlerOptions is registered,
// whose ApiHost is still null.
builder.Services.AddSingleton(builder.Configuration.GetSection("Butler").Get<ButlerOptions>() ?? new ButlerOptions());
builder.Services.AddButlerAdmin();
var app = builder.Build();

app.MapGet("/admin/manifest", async (HttpContext context, IAdminManifestProvider provider) =>
    Results.Json(await provider.GetManifestAsync(context, context.RequestAborted)));
app.MapGet("/admin/services/manifest", async (HttpContext context, IManifestProvider provider) =>
    Results.Json(await provider.GetManifestAsync(context.RequestAborted)));
// Picks the first registered handler whose ServiceId equals the route's serviceId, compared
// case-sensitively; when none matches, the answer is 404 and the body is never read. The handler
// gets a ResolvedAction built from the route's action id alone.
app.MapPost("/admin/services/{serviceId}/actions/{actionId}",
    (string serviceId, string actionId, HttpContext context, IEnumerable<IOperationHandler> handlers) =>
        handlers.FirstOrDefault(handler => handler.ServiceId == serviceId) is { } handler
            ? RunAsync(context, actionId, request =>
                handler.ExecuteAsync(new ResolvedAction(new ActionDefinition(actionId)), request, context.RequestAborted))
            : Task.FromResult(Results.NotFound()));
// The app-level handler gets no ResolvedAction, so it sees the action id only through
// OperationRequest.ActionId.
app.MapPost("/admin/actions/{actionId}", (string actionId, HttpContext context, IAdminOperationHandler handler) =>
    RunAsync(context, actionId, request => handler.HandleAsync(request, context.RequestAborted)));

app.Run();

// Writes a result as its JSON and status code; an InvalidOperationException becomes a 400 with its message.
static async Task<IResult> RunAsync(HttpContext context, string actionId,
    Func<OperationRequest, ValueTask<AdminOperationResult>> operation)
{
    var text = await new StreamReader(context.Request.Body).ReadToEndAsync(context.RequestAborted);
    // An empty or whitespace-only body becomes a null Body rather than a JSON value.
    JsonElement? body = string.IsNullOrWhiteSpace(text) ? null : JsonSerializer.Deserialize<JsonElement>(text);
    try
    {
        // Results that are neither AdminJsonResult nor AdminEmptyResult, such as AdminKindResult,
        // are serialized with object as the declared type. That way the result's runtime
        // properties reach the client with status 200.
        return await operation(new OperationRequest(actionId, body, context)) switch
        {
            AdminJsonResult json => Results.Json(json.Value, statusCode: json.StatusCode),
            AdminEmptyResult empty => Results.StatusCode(empty.StatusCode),
            var result => Results.Json<object>(result)
        };
    }
    catch (InvalidOperationException exception)
    {
        // Only InvalidOperationException becomes a 400; any other exception leaves RunAsync
        // unhandled.
        return Results.Json(new { message = exception.Message }, statusCode: StatusCodes.Status400BadRequest);
    }
}
