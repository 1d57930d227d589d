/*
 * Builds a service provider the way the host wires the Butler admin module, and points both named
 * HTTP clients either at the Butler API running in memory or at one fixed reply. Each outgoing
 * request passes through Recorder, which adds it to Requests and then forwards it. Each log
 * message the module writes is added to Log through ListLogger, so tests can check which calls
 * were made and which audit lines were written. Tests get an instance from OnButlerApi or
 * Answering, run actions through RunAsync or the helpers built on it, and dispose the instance to
 * release the provider and the in-memory host.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Solo.Admin.SDK;
using Solo.Admin.SDK.Definitions;
using Solo.Admin.SDK.OperationResults;
using Solo.Admin.SDK.Records;
using Solo.Butler.Options;

namespace Solo.Butler.Admin.Tests;

/// <summary>
/// The module joined as the host joins it (ButlerOptions, AddButlerAdmin, the SDK interfaces), with the
/// named clients' primary handler pointed at the Butler API stand-in served in memory, or at a fixed answer.
/// </summary>
internal sealed class ButlerModule : IDisposable
{
    /// <summary>
    /// Given to ButlerOptions and expected as BaseAddress on both named clients; requests never
    /// leave the process because the primary handler is replaced below.
    /// </summary>
    public static readonly Uri ApiHost = new("http://butler.test/");

    // Seeded in stubs/ButlerApi/seed.json.
    public const string Ivan = "12827656-cd29-4219-976d-b33efb35015b";
    public const string Anna = "c529ddf2-0fd7-44fb-927d-d359c456d676";
    public const string Oleg = "9a4c501b-1e19-4a3f-a106-5eccffbbb863";
    /// <summary>
    /// ItUnit is an org unit and Auditors a role in the seeded data; the tests show Auditors cannot
    /// be bound (canBind is false).
    /// </summary>
    public const string ItUnit = "dfb2a9ff-6e31-41f8-9c8f-c6cc5c0769fa";
    public const string Auditors = "2394a262-970b-4661-9068-9cb0485f0c2e";
    /// <summary>
    /// Holds the WebApplicationFactory for OnButlerApi and is null for Answering; Dispose releases
    /// it after the provider.
    /// </summary>
    private readonly IDisposable? api;

    /// <summary>
    /// The server factory is called whenever the client factory builds a primary handler, so each
    /// handler gets its own Answer or its own TestServer handler.
    /// </summary>
    private ButlerModule(Func<HttpMessageHandler> server, IDisposable? api = null)
    {
        this.api = api;
        var services = new ServiceCollection()
            .AddSingleton(new ButlerOptions { ApiHost = ApiHost })
            .AddLogging(logging => logging.AddProvider(new ListLogger(Log)))
            .AddButlerAdmin();
        // Both clients are replaced: the first carries the main Butler calls and the second the
        // integration-token calls, as ModuleTests checks.
        foreach (var name in new[] { "Solo.Butler.Admin", "Solo.Butler.Admin.IntegrationTokens" })
        {
            // Recorder is the outer handler and the server handler is its inner one, so each
            // request is recorded before it reaches the API or the fixed reply.
            services.AddHttpClient(name)
                .ConfigurePrimaryHttpMessageHandler(() => new Recorder(Requests) { InnerHandler = server() });
        }

        Services = services.BuildServiceProvider();
    }

    public ServiceProvider Services { get; }
    /// <summary>
    /// All Recorder instances of both clients share this one list, so it holds requests in the
    /// order they were sent; ModuleTests reads the first two entries by index.
    /// </summary>
    public List<HttpRequestMessage> Requests { get; } = [];
    public List<string> Log { get; } = [];
    /// <summary>
    /// One context serves every operation of the module, so response headers set by an operation
    /// can be read here afterwards, and every audit line names the user_id claim admin-7.
    /// </summary>
    public HttpContext Context { get; } = new DefaultHttpContext
    {
        User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("user_id", "admin-7")], "test"))
    };

    /// <summary>
    /// Starts the API's Program in memory; CreateHandler gives handlers that talk straight to its
    /// test server.
    /// </summary>
    public static ButlerModule OnButlerApi()
    {
        var api = new WebApplicationFactory<Program>();
        return new ButlerModule(() => api.Server.CreateHandler(), api);
    }

    /// <summary>
    /// Every request gets the same status, body and media type; the body defaults to empty.
    /// </summary>
    public static ButlerModule Answering(HttpStatusCode status, string body = "", string mediaType = "application/json") =>
        new(() => new Answer(status, body, mediaType));

    /// <summary>
    /// Bodies are serialized with web defaults (camelCase names) into a JsonElement; a null body
    /// stays null so the "body is required" rule can be reached.
    /// </summary>
    public OperationRequest Request(string actionId, object? body = null) =>
        new(actionId, body is null ? null : JsonSerializer.SerializeToElement(body, JsonSerializerOptions.Web), Context);

    /// <summary>
    /// Goes through IOperationHandler with a bare ActionDefinition for the action id; the app-level
    /// IAdminOperationHandler is exercised directly in the tests instead.
    /// </summary>
    public async Task<AdminOperationResult> RunAsync(string actionId, object? body = null) =>
        await Services.GetRequiredService<IOperationHandler>()
            .ExecuteAsync(new ResolvedAction(new ActionDefinition(actionId)), Request(actionId, body));

    /// <summary>Runs an action that must give JSON with the given status, and returns that JSON.</summary>
    public async Task<JsonElement> JsonAsync(string actionId, object? body = null, int status = 200)
    {
        // The test fails at this line if the operation gives an empty result or any result kind
        // other than JSON.
        var result = Assert.IsType<AdminJsonResult>(await RunAsync(actionId, body));
        Assert.Equal(status, result.StatusCode);
        // Value is serialized again with web defaults so tests read the camelCase property names a
        // client would see.
        return JsonSerializer.SerializeToElement(result.Value, JsonSerializerOptions.Web);
    }

    /// <summary>Runs an action that must give no content, and returns its status.</summary>
    public async Task<int> EmptyAsync(string actionId, object? body = null) =>
        Assert.IsType<AdminEmptyResult>(await RunAsync(actionId, body)).StatusCode;

    /// <summary>
    /// Creates a role from {name} and returns the roleId string from the JSON reply.
    /// </summary>
    public async Task<string> CreateRoleAsync(string name) =>
        (await JsonAsync("createRole", new { name })).GetProperty("roleId").GetString()!;

    public async Task<JsonElement> ItemsAsync(string actionId, object? body = null) =>
        (await JsonAsync(actionId, body)).GetProperty("items");

    /// <summary>
    /// Only a thrown InvalidOperationException counts; any other exception type or a normal return
    /// fails the test.
    /// </summary>
    public async Task<string> FailureAsync(string actionId, object? body = null) =>
        (await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync(actionId, body))).Message;

    /// <summary>
    /// ToString is used so that GUIDs, numbers and strings all compare as text; throws if items is
    /// not an array or an item lacks the property.
    /// </summary>
    public static string[] Strings(JsonElement items, string property) =>
        items.EnumerateArray().Select(item => item.GetProperty(property).ToString()).ToArray();

    public void Dispose()
    {
        // The provider and its clients are disposed before the in-memory host they send to.
        Services.Dispose();
        api?.Dispose();
    }

    /// <summary>
    /// The list is not thread-safe and is shared by every client, hence the lock around Add.
    /// </summary>
    private sealed class Recorder(List<HttpRequestMessage> requests) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            lock (requests)
            {
                requests.Add(request);
            }

            // Forwards to InnerHandler, which the constructor sets to the server handler.
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Ignores the request and builds a new response for each call.
    /// </summary>
    private sealed class Answer(HttpStatusCode status, string body, string mediaType) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, mediaType) });
    }

    /// <summary>
    /// One instance serves as both provider and logger for every category, reports every level as
    /// enabled and supports no scopes.
    /// </summary>
    private sealed class ListLogger(List<string> lines) : ILoggerProvider, ILogger
    {
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Dispose() { }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            lock (lines)
            {
                // Only the formatted message is kept, so the exception appears only if the
                // formatter includes it.
                lines.Add(formatter(state, exception));
            }
        }
    }
}
