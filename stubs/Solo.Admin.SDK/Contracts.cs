// Stand-in for the admin host's SDK (Solo.Admin.SDK): the interfaces that an admin module
// implements and the host calls, with only the members that this module uses.
using Microsoft.AspNetCore.Http;
using Solo.Admin.SDK.Definitions;
using Solo.Admin.SDK.OperationResults;
using Solo.Admin.SDK.Records;

namespace Solo.Admin.SDK;

/// <summary>Gives the host the manifest of an admin app.</summary>
public interface IAdminManifestProvider
{
    ValueTask<AppManifest> GetManifestAsync(HttpContext httpContext, CancellationToken cancellationToken);
}

/// <summary>Gives the host the manifest of an admin service.</summary>
public interface IManifestProvider
{
    ValueTask<AdminManifestDefinition> GetManifestAsync(CancellationToken cancellationToken = default);
}

/// <summary>Runs the actions of one admin service.</summary>
public interface IOperationHandler
{
    string ServiceId { get; }

    ValueTask<AdminOperationResult> ExecuteAsync(ResolvedAction action, OperationRequest request,
        CancellationToken cancellationToken = default);
}

/// <summary>Runs the actions of an admin app.</summary>
public interface IAdminOperationHandler
{
    ValueTask<AdminOperationResult> HandleAsync(OperationRequest operation, CancellationToken ct);
}
