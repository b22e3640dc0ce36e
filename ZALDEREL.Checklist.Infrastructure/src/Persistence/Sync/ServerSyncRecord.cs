/*
 * This is the row recording, per synced entity at a store location, its last server revision,
 * content hash and sync time; retirement archives and deletes these by location.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

public sealed class ServerSyncRecord
{
    public ServerSyncEntityType EntityType { get; set; }
    public Guid EntityId { get; set; }
    public Guid StoreLocationId { get; set; }
    public Guid OrganizationId { get; set; }
    public long? ServerRevision { get; set; }
    public DateTime LastSyncedAtUtc { get; set; }
    public string ContentHash { get; set; } = string.Empty;
}
