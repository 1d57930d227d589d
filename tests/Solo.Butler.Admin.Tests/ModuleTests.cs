/*
 * Checks that AddButlerAdmin registers the SDK interfaces and both named clients with the
 * configured base address and the expected headers. Also checks that the app manifest and the
 * service manifest describe the module's proxied actions, screens and navigation. Each test starts
 * its own in-process API through OnButlerApi and disposes it with using.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Solo.Admin.SDK;
using Solo.Admin.SDK.OperationResults;
using static Solo.Butler.Admin.Tests.ButlerModule;

namespace Solo.Butler.Admin.Tests;

/// <summary>The registration and the two manifests.</summary>
public sealed class ModuleTests
{
    [Fact]
    public async Task AddButlerAdmin_registers_the_module_and_its_two_named_clients()
    {
        using var module = OnButlerApi();
        var manifests = module.Services.GetRequiredService<IAdminManifestProvider>();
        // The app and service manifest providers resolve to the same concrete type.
        Assert.Same(manifests.GetType(), module.Services.GetRequiredService<IManifestProvider>().GetType());
        var handler = module.Services.GetRequiredService<IOperationHandler>();
        var app = module.Services.GetRequiredService<IAdminOperationHandler>();
        Assert.Equal("butler", handler.ServiceId);
        var factory = module.Services.GetRequiredService<IHttpClientFactory>();
        // Both BaseAddress values come from the ButlerOptions registered by ButlerModule.
        Assert.Equal(ApiHost, factory.CreateClient("Solo.Butler.Admin").BaseAddress);
        Assert.Equal(ApiHost, factory.CreateClient("Solo.Butler.Admin.IntegrationTokens").BaseAddress);

        // These two calls are awaited one after the other, so Requests[0] belongs to searchRoles
        // and Requests[1] to integration.audiences.
        await module.JsonAsync("searchRoles");
        Assert.IsType<AdminJsonResult>(await app.HandleAsync(module.Request("integration.audiences"), default));

        var (butler, tokens) = (module.Requests[0], module.Requests[1]);
        Assert.Equal(new Uri(ApiHost, "/service/api/v1/roles"), butler.RequestUri);
        // Both clients send a Bearer token, but only the main client adds X-Trace-Id, as checked
        // for the second request below.
        Assert.Equal("Bearer", butler.Headers.Authorization?.Scheme);
        Assert.True(butler.Headers.Contains("X-Trace-Id"));
        Assert.Equal(new Uri(ApiHost, "/site/api/v1/integrationClients/audiences"), tokens.RequestUri);
        Assert.Equal("Bearer", tokens.Headers.Authorization?.Scheme);
        Assert.False(tokens.Headers.Contains("X-Trace-Id"));
    }

    [Fact]
    public async Task App_manifest_lists_the_proxy_routes_and_the_three_screens()
    {
        using var module = OnButlerApi();
        // The app manifest is read with a fresh DefaultHttpContext rather than the module's shared
        // one.
        var manifest = JsonSerializer.SerializeToElement(await module.Services.GetRequiredService<IAdminManifestProvider>()
            .GetManifestAsync(new DefaultHttpContext(), default));

        Assert.Equal("Butler", manifest.GetProperty("serviceId").GetString());
        Assert.Equal("0.4.5", manifest.GetProperty("version").GetString());
        // Only the first proxy-route entry is checked; its clientName ties the proxied actions to
        // the main named client.
        var routes = manifest.GetProperty("addAllowlistedProxyRoutes")[0];
        Assert.Equal("Solo.Butler.Admin", routes.GetProperty("clientName").GetString());
        var proxied = Strings(routes.GetProperty("actions"), "action");
        // A subset check: the manifest may proxy more actions than these five.
        Assert.All(["oidcAllowlist.setEnabled", "integration.revokeAll", "createSystemAccount", "loadRoleBindings", "deleteRoleBinding"],
            action => Assert.Contains(action, proxied));

        var screens = manifest.GetProperty("addScreen");
        // Screen order matters, and each screen id is read from its first withIdentity entry.
        Assert.Equal(["systemAccounts", "roles", "roleBindings"],
            screens.EnumerateArray().Select(screen => screen.GetProperty("withIdentity")[0].GetProperty("id").GetString()));
        // screens[0] is the systemAccounts screen, as the previous assertion fixed.
        var systemAccountActions = Strings(screens[0].GetProperty("addAction"), "actionId");
        Assert.Contains("deleteSystemAccount", systemAccountActions);
        Assert.Contains("oidcAllowlist.add", systemAccountActions);
        Assert.Contains("integration.issue", systemAccountActions);
    }

    [Fact]
    public async Task Service_manifest_has_the_butler_navigation_and_collection_screens()
    {
        using var module = OnButlerApi();
        var manifest = JsonSerializer.SerializeToElement(
            await module.Services.GetRequiredService<IManifestProvider>().GetManifestAsync());

        var service = manifest.GetProperty("addService")[0];
        Assert.Equal("butler", service.GetProperty("id").GetString());
        // Navigation items and collection screens must carry the same four ids in the same order.
        string[] ids = ["oidcAllowlist", "integrationClients", "systemAccounts", "roles"];
        Assert.Equal(ids, Strings(service.GetProperty("service").GetProperty("addNavigationItem"), "id"));
        var screens = service.GetProperty("service").GetProperty("addCollectionScreen");
        Assert.Equal(ids, Strings(screens, "id"));
        // screens[3] is the roles screen; its delete confirmation reads the deleteConfirmation
        // property that the getRole card fills in.
        Assert.Equal("deleteConfirmation",
            screens[3].GetProperty("screen").GetProperty("withDeleteConfirmationProperty")[0].GetString());
    }
}
