// Stand-in for the admin host's SDK (Solo.Admin.SDK): the request and manifest records that the
// host hands to a module and gets back from it.
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Solo.Admin.SDK.Builders;
using Solo.Admin.SDK.Definitions;

namespace Solo.Admin.SDK.Records
{
    /// <summary>One admin action call: its id, its JSON body and the host's request.</summary>
    public sealed record OperationRequest(string? ActionId, JsonElement? Body, HttpContext HttpContext);

    /// <summary>The action that the host matched for a call.</summary>
    public sealed record ResolvedAction(ActionDefinition Action);

    /// <summary>The manifest of an admin app, recorded as plain data.</summary>
    public sealed class AppManifest : ManifestNode<AppManifest>
    {
        public AppManifest AddAllowlistedProxyRoutes(string clientName,
            IReadOnlyList<(string Action, string Description)> actions) =>
            Record(new { clientName, actions = actions.Select(item => new { action = item.Action, description = item.Description }) });

        public AppManifest AddScreen(Action<CollectionScreenBuilder> configure) =>
            Record(Configure(new CollectionScreenBuilder(), configure));
    }
}

namespace Solo.Admin.SDK.Definitions
{
    /// <summary>An action of a manifest, as the host resolved it.</summary>
    public sealed record ActionDefinition(string Id);

    /// <summary>A built service manifest, as plain data.</summary>
    public sealed class AdminManifestDefinition(IDictionary<string, object?> values)
        : Dictionary<string, object?>(values);
}
