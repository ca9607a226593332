/*
 * Holds one backup-code record for a user within a tenant, keeping the code as bytes in CodeHash.
 * A code counts as used exactly when UsedAt has a value.
 */
using System;
namespace ScreenViewer.Shared.Models
{
    public class BackupCode
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid UserId { get; set; }
        public byte[] CodeHash { get; set; } = Array.Empty<byte>();
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime? UsedAt { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public bool IsUsed => UsedAt.HasValue;
    }
}
