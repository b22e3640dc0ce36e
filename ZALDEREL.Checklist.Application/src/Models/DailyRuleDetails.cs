/*
 * Snapshot of one daily rule with its display order, active flag and UTC timestamps.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record DailyRuleDetails(
    Guid Id,
    int DisplayOrder,
    string Title,
    string Body,
    bool IsActive,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
