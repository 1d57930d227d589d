// Stand-in for the admin host's SDK (Solo.Admin.SDK): the results that an operation hands back
// to the host.
using System.Text.Json;
using Solo.Admin.SDK.Records;

namespace Solo.Admin.SDK.OperationResults;

/// <summary>What an admin operation gives back to the host.</summary>
public abstract record AdminOperationResult
{
    public static AdminOperationResult Json(object? value, int statusCode) => new AdminJsonResult(value, statusCode);

    public static AdminOperationResult NoContent(int statusCode) => new AdminEmptyResult(statusCode);

    public static AdminOperationResult CollectionPage(OperationRequest request) => Of(nameof(CollectionPage), request);

    public static AdminOperationResult Detail(OperationRequest request) => Of(nameof(Detail), request);

    public static AdminOperationResult Created(OperationRequest request) => Of(nameof(Created), request);

    public static AdminOperationResult OptionsPage(OperationRequest request) => Of(nameof(OptionsPage), request);

    public static AdminOperationResult DeleteResult(OperationRequest request, string? reason) =>
        Of(nameof(DeleteResult), request, reason);

    public static AdminOperationResult SuccessfulChange() => new AdminKindResult(nameof(SuccessfulChange), null, null);

    private static AdminKindResult Of(string kind, OperationRequest request, string? reason = null) =>
        new(kind, request.ActionId, request.Body, reason);
}

/// <summary>A JSON value with its HTTP status.</summary>
public sealed record AdminJsonResult(object? Value, int StatusCode) : AdminOperationResult;

/// <summary>An HTTP status without a body.</summary>
public sealed record AdminEmptyResult(int StatusCode) : AdminOperationResult;

/// <summary>A result that names its kind and carries the request's action id, body and reason.</summary>
public sealed record AdminKindResult(string Kind, string? ActionId, JsonElement? Body, string? Reason = null)
    : AdminOperationResult;
