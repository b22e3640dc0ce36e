/*
 * A named store of an organization, with an active flag, a sort order and UTC creation and update
 * times.
 */
namespace ZALDEREL.Checklist.Domain.Entities;

public sealed class StoreLocation
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public int DisplayOrder { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
