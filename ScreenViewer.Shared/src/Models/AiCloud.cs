using System.Text.Json;

namespace ScreenViewer.Shared.Models;

// The exact AI Cloud operation a workspace is authorized to invoke.
public sealed record AiCloudApiRequest(
    string WorkspaceToken,
    string Method,
    string Path,
    JsonElement? Body = null);

// The shared result contract.
public sealed record AiCloudApiResult(
    Guid OperationId,
    bool Success,
    string? FailureKind,
    string? Error,
    int? ProviderStatus = null,
    JsonElement? Data = null,
    string? NextLink = null,
    string? RequestId = null,
    string? RetryAfter = null);
