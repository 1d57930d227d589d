// Stand-in for the admin host's SDK (Solo.Admin.SDK): the DI registrations of a module and the
// admin access token handler of its HTTP clients. The token is a plain one naming the service;
// no sign-in service issues it.
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;

namespace Solo.Admin.SDK.Services;

public static class AdminServiceCollectionExtensions
{
    /// <summary>Registers the provider under every manifest provider interface it implements.</summary>
    public static IServiceCollection AddAdminManifestProvider<T>(this IServiceCollection services)
        where T : class => services.AddUnder<T>(typeof(IAdminManifestProvider), typeof(IManifestProvider));

    /// <summary>Registers the handler under every operation handler interface it implements.</summary>
    public static IServiceCollection AddAdminOperationHandler<T>(this IServiceCollection services)
        where T : class => services.AddUnder<T>(typeof(IAdminOperationHandler), typeof(IOperationHandler));

    /// <summary>Sets a bearer Authorization header for the service on every request of the client.</summary>
    public static IHttpClientBuilder AddAdminAccessToken(this IHttpClientBuilder builder, string serviceId) =>
        builder.AddHttpMessageHandler(() => new AdminAccessTokenHandler(serviceId));

    private static IServiceCollection AddUnder<T>(this IServiceCollection services, params Type[] interfaces)
        where T : class
    {
        services.AddTransient<T>();
        foreach (var type in interfaces.Where(type => type.IsAssignableFrom(typeof(T))))
        {
            services.AddTransient(type, provider => provider.GetRequiredService<T>());
        }

        return services;
    }

    private sealed class AdminAccessTokenHandler(string serviceId) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", $"admin-{serviceId}");
            return base.SendAsync(request, cancellationToken);
        }
    }
}
