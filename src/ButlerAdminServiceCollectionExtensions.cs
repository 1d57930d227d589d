/*
 * Registers the Butler admin app with dependency injection: the manifest provider, the operation
 * handler, the integration operations service and two named HttpClients. Each client reads its
 * base address from ButlerOptions.ApiHost when it is created and attaches an admin access token
 * for the Butler service.
 */
using Solo.Admin.SDK;
using Solo.Admin.SDK.Services;
using Solo.Butler.Common.WellKnown;
using Solo.Butler.Options;
using Solo.Tracer.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Solo.Butler.Admin;

/// <summary>Регистрация SDK приложения Butler в ASP.NET-приложении.</summary>
public static class ButlerAdminServiceCollectionExtensions
{
    /// <summary>Добавляет манифест и операции административного приложения Butler.</summary>
    public static IServiceCollection AddButlerAdmin(this IServiceCollection services)
    {
        services.AddAdminManifestProvider<ButlerAdminManifestProvider>();
        services.AddAdminOperationHandler<ButlerAdminOperationHandler>();
        // Transient, so every resolution builds a new instance over the shared IHttpClientFactory.
        services.AddTransient<IntegrationTokenAdminOperations>();
        // This proxy client also gets the tracer handler; the integration client below does not.
        services.AddHttpClient(ButlerAdminConstants.ClientName,
                (provider, client) => client.BaseAddress = provider
                    .GetRequiredService<ButlerOptions>()
                    .ApiHost)
            .AddSoloTracerHttpHandler()
            .AddAdminAccessToken(ServiceIdentifier.Butler.ToString());

        // Must be registered under IntegrationTokenAdminOperations.ClientName, because
        // ExecuteAsync sends relative paths that need this BaseAddress.
        services.AddHttpClient(IntegrationTokenAdminOperations.ClientName,
            (provider, client) => client.BaseAddress = provider.GetRequiredService<ButlerOptions>().ApiHost)
            .AddAdminAccessToken(ServiceIdentifier.Butler.ToString());
        return services;
    }
}
