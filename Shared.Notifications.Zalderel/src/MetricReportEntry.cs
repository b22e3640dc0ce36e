/*
 * Flattens a checklist snapshot into one report entry per numeric or text metric task, stamping
 * each entry with the snapshot's organization, store location and work date.
 */
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

namespace Shared.Notifications.Zalderel;
public sealed record MetricReportEntry(
    Guid TaskId, string Name, TaskExecutionType ExecutionType,
    decimal? NumberAnswer, string? TextAnswer, string? Unit,
    Guid OrganizationId, Guid StoreLocationId, DateOnly WorkDate, bool IsCompleted)
{
    /// <summary>
    /// Numeric tasks count as answered when a number is present; the other type needs
    /// non-whitespace text, so an empty or blank string is unanswered.
    /// </summary>
    public bool HasAnswer => ExecutionType == TaskExecutionType.Number ? NumberAnswer.HasValue : !string.IsNullOrWhiteSpace(TextAnswer);

    public static IReadOnlyList<MetricReportEntry> FromSnapshot(ScopedChecklistSnapshot snapshot)
    {
        snapshot.Scope.Validate();
        var metrics = snapshot.Checklist.Tasks.Where(t => t.ExecutionType is TaskExecutionType.Number or TaskExecutionType.Text).ToArray();

        // Duplicate task ids abort the whole conversion, since the resulting entries could not be
        // told apart by TaskId.
        if (metrics.Select(t => t.Id).Distinct().Count() != metrics.Length) throw new InvalidOperationException("Ambiguous metric task identity in report snapshot.");
        return
        [
            .. metrics.Select(t => new MetricReportEntry(
                t.Id, t.Name, t.ExecutionType, t.NumberAnswer, t.TextAnswer, t.MetricUnit,
                snapshot.Scope.OrganizationId, snapshot.Scope.StoreLocationId, snapshot.Checklist.WorkDate,
                t.IsCompleted))
        ];
    }
}
