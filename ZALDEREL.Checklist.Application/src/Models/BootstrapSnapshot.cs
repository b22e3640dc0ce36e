/*
 * Immutable records carry a snapshot of daily rules, store settings and task executions; each
 * record has a Revision number and UTC created and updated times.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record BootstrapDailyRule(
    Guid Id,
    int DisplayOrder,
    string Title,
    string Body,
    bool IsActive,
    bool IsDeleted,
    DateTime? ArchivedAtUtc,
    long Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);

public sealed record BootstrapStoreSettings(
    Guid StoreLocationId,
    bool AutostartEnabled,
    bool TrayEnabled,
    bool ForbidPreviousDayCompletion,
    bool DailyTasksModuleEnabled,
    bool ClimateModuleEnabled,
    bool InternalTasksModuleEnabled,
    long Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);

/// <summary>
/// The last three fields are optional and default to null, so positional construction can leave out
/// the offset and the number or text answer.
/// </summary>
public sealed record BootstrapTaskExecution(
    Guid Id,
    Guid TaskDefinitionId,
    Guid? CompletedByEmployeeId,
    DateOnly WorkDate,
    bool Completed,
    DateTime? CompletedAtUtc,
    long Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    short? CompletedAtUtcOffsetMinutes = null,
    decimal? NumberAnswer = null,
    string? TextAnswer = null);
