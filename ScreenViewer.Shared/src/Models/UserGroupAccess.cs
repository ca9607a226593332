/*
 * Each new membership row gets its own random Id and its construction time in UTC as CreatedAt.
 * The three navigation properties start null despite their non-nullable types.
 */
namespace ScreenViewer.Shared.Models;

/// <summary>Links a user to a group within a tenant.</summary>
public class UserGroupAccess
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    public Guid UserId { get; set; }
    public Guid GroupId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public Tenant Tenant { get; set; } = null!;
    public User User { get; set; } = null!;
    public Group Group { get; set; } = null!;
}
