/*
 * Decides whether a queued checklist notification still holds by reading today's snapshot for its
 * scope and running the policies again. It is current only if a fresh event matches its key, kind,
 * text, schedule and expiry. A stale or mismatched snapshot makes Evaluate throw rather than
 * return false.
 */
namespace Shared.Notifications.Zalderel;
public sealed class ChecklistSourceValidator(IScopedChecklistSnapshotSource source,ChecklistNotificationSettings settings,TimeProvider clock):INotificationSourceValidator
{
    public async Task<bool> IsCurrentAsync(NotificationEvent notification,NotificationSubscription subscription,CancellationToken cancellationToken)
    {
        if(notification.Source!=NotificationSource.ChecklistSnapshot||subscription.Scope!=notification.Scope)return false;
        var zone=TimeZoneInfo.FindSystemTimeZoneById(subscription.TimeZoneId);
        var date=DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(clock.GetUtcNow(),zone).DateTime);
        var snapshot=await source.ReadAsync(notification.Scope,date,cancellationToken);
        // Relies on the default split setting, so daily report parts are compared with split
        // parts.
        var candidates=new ChecklistNotificationPolicies(clock).Evaluate(snapshot,subscription,settings);
        return candidates.Any(e=>e.SourceKey==notification.SourceKey&&e.Kind==notification.Kind&&e.Text==notification.Text&&e.ScheduledAtUtc==notification.ScheduledAtUtc&&e.ExpiresAtUtc==notification.ExpiresAtUtc);
    }
}
