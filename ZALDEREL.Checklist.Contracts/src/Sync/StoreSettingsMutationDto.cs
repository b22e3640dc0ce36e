/*
 * Immutable sync payload of one store location's settings: startup and tray flags, a previous-day
 * completion rule and module switches.
 */
namespace ZALDEREL.Checklist.Contracts.Sync;

public sealed record StoreSettingsMutationDto(
    Guid StoreLocationId,
    bool AutostartEnabled,
    bool TrayEnabled,
    bool ForbidPreviousDayCompletion,
    bool DailyTasksModuleEnabled,
    bool ClimateModuleEnabled,
    bool InternalTasksModuleEnabled,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc);
