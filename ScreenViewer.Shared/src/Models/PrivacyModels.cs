using System;
using System.ComponentModel.DataAnnotations;

namespace ScreenViewer.Shared.Models;

/// <summary>
/// GDPR-Tracking: Consent tracking for data protection compliance. A revocation is recorded by
/// clearing IsGranted and setting RevokedAt; GrantedAt keeps its original value.
/// </summary>
public class UserConsent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public Guid TenantId { get; set; }

    /// <summary>
    /// Type of consent: "data_protection", "analytics", "marketing", "third_party_sharing"
    /// </summary>
    [Required]
    [StringLength(100)]
    public string ConsentType { get; set; } = string.Empty;

    /// <summary>
    /// Whether consent is granted or revoked
    /// </summary>
    public bool IsGranted { get; set; }

    /// <summary>
    /// Timestamp when consent was granted
    /// </summary>
    public DateTime GrantedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Timestamp when consent was revoked (null if not revoked)
    /// </summary>
    public DateTime? RevokedAt { get; set; }

    /// <summary>
    /// IP address from which consent was given/revoked
    /// </summary>
    [StringLength(45)]
    public string? IpAddress { get; set; }

    /// <summary>
    /// User agent from which consent was given/revoked
    /// </summary>
    [StringLength(500)]
    public string? UserAgent { get; set; }

    /// <summary>
    /// Version of terms/policy at time of consent
    /// </summary>
    [StringLength(50)]
    public string Version { get; set; } = "1.0";

    /// <summary>
    /// Additional metadata (JSON)
    /// </summary>
    public string? AdditionalData { get; set; }

    // Navigation properties
    public User? User { get; set; }
    /// <summary>
    /// Navigation properties stay null unless the related rows are loaded with the entity.
    /// </summary>
    public Tenant? Tenant { get; set; }
}

/// <summary>
/// GDPR: Data Subject Rights Request. Status starts as "pending" and CompletedAt stays null until
/// the request is closed.
/// </summary>
public class DataSubjectRequest
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid UserId { get; set; }
    public Guid TenantId { get; set; }

    /// <summary>
    /// Type of request: "access" (Article 15), "rectification" (Article 16), 
    /// "erasure" (Article 17), "portability" (Article 20), "restriction" (Article 18)
    /// </summary>
    [Required]
    [StringLength(50)]
    public string RequestType { get; set; } = string.Empty;

    /// <summary>
    /// Status: "pending", "in_progress", "completed", "rejected", "cancelled"
    /// </summary>
    [StringLength(50)]
    public string Status { get; set; } = "pending";

    /// <summary>
    /// Timestamp when request was submitted
    /// </summary>
    public DateTime RequestedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Timestamp when request was completed
    /// </summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Request details (what data is requested, why)
    /// </summary>
    public string? RequestDetails { get; set; }

    /// <summary>
    /// Response details (fulfillment details, rejection reason)
    /// </summary>
    public string? ResponseDetails { get; set; }

    /// <summary>
    /// Notes from admin
    /// </summary>
    [StringLength(500)]
    public string? Notes { get; set; }

    // Navigation properties
    public User? User { get; set; }
    public Tenant? Tenant { get; set; }
}
