/*
 * Immutable records that carry notification inputs: a checklist snapshot tied to a scope and
 * capture time, with optional production and finance summaries, plus settings holding task ID
 * sets.
 */
namespace Shared.Notifications.Zalderel;

public sealed record ClimateSummaryReading(
    decimal TemperatureC,
    decimal HumidityPercent,
    DateTime RecordedAtUtc);

/// <summary>
/// Morning and Evening are nullable, so either reading may be absent even when Enabled is true.
/// </summary>
public sealed record ClimateSummaryInfo(
    bool Enabled,
    ClimateSummaryReading? Morning,
    ClimateSummaryReading? Evening);

public sealed record ProductionSummaryInfo(
    int RulesRequired,
    int RulesDone,
    int ClimateRequired,
    int ClimateDone,
    bool SyncMayBePending,
    ClimateSummaryInfo? Climate = null);

public sealed record ScopedChecklistSnapshot(
    NotificationScope Scope,
    DateTimeOffset CapturedAtUtc,
    ZALDEREL.Checklist.Application.Models.TodayChecklistSnapshot Checklist,
    ProductionSummaryInfo? ProductionInfo = null,
    FinanceSummary? Finance = null);

public sealed record ChecklistNotificationSettings(
    IReadOnlySet<Guid> MandatoryTaskIds,
    IReadOnlySet<Guid> ImportantTaskIds);
