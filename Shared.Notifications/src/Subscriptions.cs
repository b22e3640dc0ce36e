/*
 * Defines records for a notification subscription and its delivery policy, with quiet hours as a
 * start–end time pair. Validate checks the scope, identifiers, recipient format, credential
 * characters and retry and expiry limits, and throws on the first bad field. Allows decides, for a
 * given instant, whether both enable flags are set and recipient verification is still current.
 */
using System.Globalization;
namespace Shared.Notifications;

public sealed record QuietHours(TimeOnly Start, TimeOnly End);
public sealed record NotificationPolicy(
    NotificationKind Kind, bool Enabled = false, TimeOnly? LocalSendTime = null,
    QuietHours? Quiet = null, int MaxAttempts = 3, int BaseRetrySeconds = 30,
    int MaxRetrySeconds = 900, int ExpiryMinutes = 120);
public sealed record NotificationSubscription(
    Guid Id, NotificationScope Scope, int Revision, bool Enabled, DeliveryChannel Channel,
    RecipientKind RecipientKind, string RecipientId, string CredentialId,
    DateTimeOffset? RecipientVerifiedUntilUtc, string TimeZoneId, NotificationPolicy Policy)
{
    public void Validate()
    {
        Scope.Validate();
        // RecipientId must round-trip as canonical invariant decimal, so "042" or "+42" parse but
        // fail the comparison. Zero is rejected, and negative ids are accepted only for non-user
        // recipients.
        if (Id == Guid.Empty || Revision < 1
            || !Enum.IsDefined(Channel) || !Enum.IsDefined(RecipientKind)
            || !Enum.IsDefined(Policy.Kind) || !long.TryParse(RecipientId, out var recipient)
            || recipient == 0 || RecipientId != recipient.ToString(CultureInfo.InvariantCulture)
            || (RecipientKind == RecipientKind.User && recipient < 0)
            || string.IsNullOrWhiteSpace(CredentialId) || CredentialId.Length > 80
            || CredentialId.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')
            || Policy.MaxAttempts is < 1 or > 8 || Policy.BaseRetrySeconds is < 1 or > 3600
            || Policy.MaxRetrySeconds < Policy.BaseRetrySeconds
            || Policy.MaxRetrySeconds is > 86400 || Policy.ExpiryMinutes is < 1 or > 1440
            || (Policy.Kind is NotificationKind.DailySummary or NotificationKind.SecurityReport
                && Policy.LocalSendTime is null)
            || (Policy.Quiet is not null && Policy.Quiet.Start == Policy.Quiet.End))
            throw new ArgumentException("Invalid notification subscription.");
        // The lookup is done only for its exception on an unknown zone id; the result is
        // discarded.
        _ = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneId);
    }

    /// <summary>
    /// A missing verification expiry blocks sending, and so does an expiry equal to now.
    /// </summary>
    public bool Allows(DateTimeOffset now) =>
        Enabled && Policy.Enabled
        && RecipientVerifiedUntilUtc is { } expires && expires > now;
}
