/*
 * Immutable records describe the data loaded to set up one store location: organization identity
 * and revision, the location, reference lists, and execution and reading history starting from a
 * given date, plus an optional brand. A separate progress record reports an attempt count against
 * a maximum with a message.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record StoreBootstrapProgress(
    int Attempt,
    int MaximumAttempts,
    string Message);

/// <summary>
/// Brand is optional and is null when the caller omits it.
/// </summary>
public sealed record StoreBootstrapData(
    Guid OrganizationId,
    string OrganizationName,
    long OrganizationRevision,
    BootstrapLocation Location,
    DateOnly HistoryFromDate,
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<BootstrapEmployee> Employees,
    IReadOnlyList<BootstrapEmployeeLocation> EmployeeLocations,
    IReadOnlyList<BootstrapTaskDefinition> TaskDefinitions,
    IReadOnlyList<BootstrapDailyRule> DailyRules,
    BootstrapStoreSettings StoreSettings,
    IReadOnlyList<BootstrapTaskExecution> TaskExecutions,
    IReadOnlyList<BootstrapTemperatureHumidityReading> TemperatureHumidityReadings,
    IReadOnlyList<BootstrapTaskHistorySnapshot> TaskHistorySnapshots,
    ZALDEREL.Checklist.Contracts.Branding.BrandProfileContract? Brand = null);

/// <summary>
/// When no offset is passed, UtcOffsetMinutes is 180, which is three hours ahead of UTC.
/// </summary>
public sealed record BootstrapLocation(
    Guid Id,
    string Name,
    bool IsActive,
    int DisplayOrder,
    long Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    short UtcOffsetMinutes = 180);
