namespace Shared.Notifications;

// The enum values are stored as numbers (outbox columns, JSON, identity hashes): append new
// members at the end and never renumber.
public enum DeliveryStatus { Pending = 0, Sending = 1, Sent, RetryScheduled, Failed, Disabled, Unknown }

public enum DeliveryCode
{
    Queued, Delivered, Expired, Ambiguous, Invalid, QuietHours, Unavailable, Superseded, RateLimited,
    ProviderRejected, Disabled, Unknown, Unauthorized, Throttled, SourceUnavailable, SourceClosed, SecretMissing,
    RetryExhausted, ProductDisabled
}

public enum NotificationSource { ChecklistSnapshot, ConfirmedOwnerEvent, ConfirmedDeviceTelemetry }

public enum NotificationKind
{
    DailySummary, SecurityReport, TimedTaskDue, RequiredMeasurementMissing, ImportantTasksIncomplete,
    BriefingReminder, OptionalCompletionReminder, DeviceConnectivity, DeviceFilterChange, DeviceMaintenanceDue
}

public enum DeliveryChannel { Telegram, Max }

public enum TransportOutcome { Sent, Retryable, Rejected, Disabled, Unknown }

/// <summary>A user id is positive; a chat id may be negative (Telegram groups).</summary>
public enum RecipientKind { User, Chat }

public interface INotificationAdapter
{
    DeliveryChannel Channel { get; }
    Task<TransportResult> SendAsync(NotificationEvent notification, NotificationSubscription subscription, CancellationToken cancellationToken);
}

public interface INotificationSourceValidator
{
    Task<bool> IsCurrentAsync(NotificationEvent notification, NotificationSubscription subscription, CancellationToken cancellationToken);
}

public interface INotificationSecretStore
{
    Task<string?> ReadAsync(NotificationScope scope, DeliveryChannel channel, string credentialId, CancellationToken cancellationToken);
}
