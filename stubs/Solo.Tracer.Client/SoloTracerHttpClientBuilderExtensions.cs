// Stand-in for the Solo tracing client (Solo.Tracer.Client): its HTTP handler only sets a trace id
// header on each outgoing request; nothing is sent to a tracing server.
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace Solo.Tracer.Client;

public static class SoloTracerHttpClientBuilderExtensions
{
    public const string TraceIdHeader = "X-Trace-Id";

    /// <summary>Adds the handler that sets the trace id header of the current activity, or a new one.</summary>
    public static IHttpClientBuilder AddSoloTracerHttpHandler(this IHttpClientBuilder builder) =>
        builder.AddHttpMessageHandler(() => new SoloTracerHttpHandler());

    private sealed class SoloTracerHttpHandler : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.TryAddWithoutValidation(
                TraceIdHeader,
                (Activity.Current?.TraceId ?? ActivityTraceId.CreateRandom()).ToString());
            return base.SendAsync(request, cancellationToken);
        }
    }
}
