/*
 * Immutable positional record carrying one store location's settings: autostart and tray flags,
 * the forbidPreviousDayCompletion flag, on/off switches for three modules, a revision number and
 * UTC timestamps, each under a fixed camelCase JSON name.
 */
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Bootstrap;

/// <summary>
/// StoreLocationId is the record's only identifier, with no separate Id field as the daily-rule
/// record has, and no field here is nullable, so every value must be supplied.
/// </summary>
public sealed record StoreSettingsBootstrapDto(
    [property: JsonPropertyName("storeLocationId")]
    Guid StoreLocationId,

    [property: JsonPropertyName("autostartEnabled")]
    bool AutostartEnabled,

    [property: JsonPropertyName("trayEnabled")]
    bool TrayEnabled,

    [property: JsonPropertyName("forbidPreviousDayCompletion")]
    bool ForbidPreviousDayCompletion,

    [property: JsonPropertyName("dailyTasksModuleEnabled")]
    bool DailyTasksModuleEnabled,

    [property: JsonPropertyName("climateModuleEnabled")]
    bool ClimateModuleEnabled,

    [property: JsonPropertyName("internalTasksModuleEnabled")]
    bool InternalTasksModuleEnabled,

    [property: JsonPropertyName("revision")]
    long Revision,

    [property: JsonPropertyName("createdAtUtc")]
    DateTime CreatedAtUtc,

    [property: JsonPropertyName("updatedAtUtc")]
    DateTime UpdatedAtUtc);
