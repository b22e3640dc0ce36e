/*
 * Defines the records for a notification event, its delivery to one subscription with attempt,
 * scheduling and lease fields, an audit entry and an enqueue outcome. Event validation bounds the
 * event's time window and ties each kind to one required source.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Shared.Notifications;

public sealed record NotificationEvent(NotificationScope Scope, NotificationSource Source, string SourceKey, NotificationKind Kind, DateTimeOffset OccurredAtUtc, DateTimeOffset ScheduledAtUtc, DateTimeOffset ExpiresAtUtc, string Text)
{
    public void Validate()
    {
        Scope.Validate();
        // Every failed rule throws the same exception. The time rules require occurred ≤ scheduled
        // < expires, with at most one day from occurrence to expiry, so occurring at 08:00 and
        // expiring at 09:00 the next day (25 hours) is rejected.
        if (string.IsNullOrWhiteSpace(SourceKey) || SourceKey.Length > 250 || string.IsNullOrWhiteSpace(Text) || Text.Length > 4000
            || !Enum.IsDefined(Kind) || !Enum.IsDefined(Source) || ScheduledAtUtc < OccurredAtUtc || ExpiresAtUtc <= ScheduledAtUtc || ExpiresAtUtc - OccurredAtUtc > TimeSpan.FromDays(1) || Source != ExpectedSource(Kind))
            throw new ArgumentException("Invalid notification event.");
    }

    /// <summary>
    /// Every kind not listed maps to ChecklistSnapshot, including kinds added later.
    /// </summary>
    public static NotificationSource ExpectedSource(NotificationKind kind) => kind switch
    {
        NotificationKind.DeviceConnectivity => NotificationSource.ConfirmedDeviceTelemetry,
        NotificationKind.DeviceFilterChange or NotificationKind.DeviceMaintenanceDue => NotificationSource.ConfirmedOwnerEvent,
        _ => NotificationSource.ChecklistSnapshot
    };
}

public sealed record NotificationDelivery(
    string Id,
    NotificationEvent Event,
    NotificationSubscription Subscription,
    DeliveryStatus Status,
    int Attempts,
    DateTimeOffset NextAttemptUtc,
    DateTimeOffset? LeaseUntilUtc,
    string? ClaimId,
    DeliveryCode Code,
    string? ProviderMessageId);

public sealed record DeliveryAudit(string DeliveryId, DateTimeOffset AtUtc, DeliveryStatus Status, DeliveryCode Code, int Attempts);

public sealed record EnqueueResult(DeliveryStatus Status, string? DeliveryId, bool Added);
