/*
 * Plain data shapes for a tenant's customer connections, its access keys and the request, context
 * and result records for a time-limited cloud workspace. Classes carry attribute length limits and
 * construction-time defaults, and the records are immutable argument bundles.
 */
namespace ScreenViewer.Shared.Models;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// Tenant-local customer connection.
/// </summary>
public sealed class AiCustomerConnection
{
    /// <summary>
    /// A fresh Guid is assigned at construction, so every new instance has its own key unless a
    /// loader overwrites it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid GroupId { get; set; }
    [MaxLength(160)] public string Name { get; set; } = string.Empty;
    [MaxLength(160)] public string? ExternalCompanyId { get; set; }
    [MaxLength(40)] public string Provider { get; set; } = "screenviewer";
    /// <summary>
    /// Defaults to an empty JSON object string rather than null, so readers can parse it without a
    /// null check.
    /// </summary>
    public string ConfigurationJson { get; set; } = "{}";
    public string? CredentialEnc { get; set; }
    public bool IsEnabled { get; set; } = true;
    public int Revision { get; set; } = 1;
    /// <summary>
    /// Both timestamps default to DateTime.UtcNow when the object is created, so a new instance
    /// starts in UTC with CreatedAt and UpdatedAt nearly equal.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public sealed class AiAccessKey
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid CreatedByUserId { get; set; }
    [MaxLength(160)] public string Name { get; set; } = string.Empty;
    [MaxLength(64)] public string TokenHash { get; set; } = string.Empty;
    /// <summary>
    /// Group ids are kept as a JSON array string, defaulting to an empty array.
    /// </summary>
    public string GroupIdsJson { get; set; } = "[]";
    public bool IncludeSubgroups { get; set; } = true;
    public bool AllowShell { get; set; }
    public bool AllowUploads { get; set; }
    public bool AllowElevated { get; set; }
    public bool AllowResearch { get; set; }
    public bool AllowCloudWrite { get; set; }
    public bool AllowMetadata { get; set; }
    /// <summary>
    /// Both are nullable; null means the value was never set.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public DateTime? RevokedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Omitted arguments give AllowWrite false and a duration of 240 minutes, which is four hours.
/// </summary>
public sealed record AiCloudWorkspaceRequest(
    Guid ConnectionId, string TicketReference, bool AllowWrite = false, int DurationMinutes = 240);

public sealed record AiCloudWorkspaceContext(
    Guid Id, Guid ConnectionId, Guid GroupId, string Customer, string? ExternalCompanyId,
    string Provider, Guid TenantId, Guid? SubscriptionId, string[] ResourceGroups,
    string TicketReference, bool AllowWrite, DateTime ExpiresAtUtc);

public sealed record AiCloudWorkspaceCreated(string WorkspaceToken, AiCloudWorkspaceContext Context);
