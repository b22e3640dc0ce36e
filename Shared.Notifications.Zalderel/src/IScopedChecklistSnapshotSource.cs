namespace Shared.Notifications.Zalderel;

/// <summary>
/// Reads the checklist of one store day for a notification scope.
/// </summary>
public interface IScopedChecklistSnapshotSource
{
    Task<ScopedChecklistSnapshot> ReadAsync(NotificationScope scope, DateOnly workDate, CancellationToken cancellationToken);
}
