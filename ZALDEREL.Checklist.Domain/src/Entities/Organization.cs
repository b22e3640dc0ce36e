/*
 * A top-level record with a name, an active flag and UTC creation and update times.
 */
namespace ZALDEREL.Checklist.Domain.Entities;

public sealed class Organization
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
