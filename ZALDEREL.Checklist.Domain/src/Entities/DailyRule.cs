/*
 * Holds one store's rule as a title and body with a display order, an active flag, UTC creation
 * and update times, a deletion flag and an optional archive time.
 */
namespace ZALDEREL.Checklist.Domain.Entities;

public sealed class DailyRule
{
    public Guid Id { get; set; }
    public Guid StoreLocationId { get; set; }
    public int DisplayOrder { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? ArchivedAtUtc { get; set; }
}
