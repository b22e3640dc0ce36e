/*
 * Immutable record gathering a store location's organization identity, staff, tasks, rules,
 * settings, executions, readings and history snapshots into one response; only Brand and
 * MetricCapability may be omitted, and they default to null.
 */
using ZALDEREL.Checklist.Contracts.Branding;

namespace ZALDEREL.Checklist.Contracts.Bootstrap;

/// <summary>
/// Generated equality compares the lists by reference, so equal contents held in separate lists
/// compare unequal.
/// </summary>
public sealed record StoreBootstrapResponse(
    Guid OrganizationId,
    string OrganizationName,
    long OrganizationRevision,
    StoreLocationBootstrapDto Location,
    DateOnly HistoryFromDate,
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<EmployeeBootstrapDto> Employees,
    IReadOnlyList<EmployeeLocationBootstrapDto> EmployeeLocations,
    IReadOnlyList<TaskDefinitionBootstrapDto> TaskDefinitions,
    IReadOnlyList<DailyRuleBootstrapDto> DailyRules,
    StoreSettingsBootstrapDto StoreSettings,
    IReadOnlyList<TaskExecutionBootstrapDto> TaskExecutions,
    IReadOnlyList<TemperatureHumidityReadingBootstrapDto> TemperatureHumidityReadings,
    IReadOnlyList<TaskHistorySnapshotBootstrapDto> TaskHistorySnapshots,
    BrandProfileContract? Brand = null,
    string? MetricCapability = null);
