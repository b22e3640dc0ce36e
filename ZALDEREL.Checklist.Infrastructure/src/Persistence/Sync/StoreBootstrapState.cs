namespace ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

/// <summary>
/// One row per store loaded from the server: which organization it belongs to, from which date
/// its history was taken, and when it was last synced.
/// </summary>
public sealed class StoreBootstrapState
{
    public Guid StoreLocationId { get; set; }
    public Guid OrganizationId { get; set; }
    public DateOnly HistoryFromDate { get; set; }
    public DateTime? LastSuccessfulSyncAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
