/*
 * Per-store switches keyed only by the store id, since there is no Id of its own. They cover
 * autostart, tray, a ban on previous-day completion and three modules, and every switch but the
 * tray starts true.
 */
namespace ZALDEREL.Checklist.Domain.Entities;

public sealed class StoreSettings
{
    public Guid StoreLocationId { get; set; }
    public bool AutostartEnabled { get; set; } = true;
    public bool TrayEnabled { get; set; }
    public bool ForbidPreviousDayCompletion { get; set; } = true;
    public bool DailyTasksModuleEnabled { get; set; } = true;
    public bool ClimateModuleEnabled { get; set; } = true;
    public bool InternalTasksModuleEnabled { get; set; } = true;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}
