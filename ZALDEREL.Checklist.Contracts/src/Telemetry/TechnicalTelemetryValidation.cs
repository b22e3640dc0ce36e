/*
 * Checks a client-supplied technical telemetry snapshot against fixed rules. IsValid returns false
 * when any rule fails. It checks timestamps against the caller's clock, version-like strings
 * against a token regex, status fields against the TechnicalHealthValues lists, and counters
 * against fixed numeric ranges. A null snapshot counts as valid, but the Update and Errors parts
 * inside a non-null one are required.
 */
namespace ZALDEREL.Checklist.Contracts.Telemetry;

using global::System.Text.RegularExpressions;

/// <summary>
/// Shared defensive validation for client-supplied technical telemetry.
/// </summary>
public static partial class TechnicalTelemetryValidation
{
    /// <summary>
    /// Allows 1 to 64 characters: a leading ASCII letter or digit, then letters, digits, '.', '_',
    /// '+' or '-'. \A and \z anchor the whole string. NonBacktracking keeps matching time linear.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9][A-Za-z0-9._+-]{0,63}\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex TokenPattern();

    /// <summary>
    /// Allows 2 to 64 characters: an uppercase letter followed by uppercase letters, digits or '_',
    /// such as "E_SYNC".
    /// </summary>
    [GeneratedRegex(@"\A[A-Z][A-Z0-9_]{1,63}\z", RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex ErrorCodePattern();

    public static bool IsValid(ClientTechnicalSnapshot? value, DateTimeOffset now)
    {
        if (value is null)
        {
            return true;
        }

        // Uses ordinal comparison, so "Ok" and "OK" are different values.
        bool Known(string? candidate, string[] allowed) => allowed.Contains(candidate, StringComparer.Ordinal);
        // Optional timestamps pass when null. Otherwise the offset must be exactly zero, the time
        // no earlier than the Unix epoch and no more than two minutes after the reference;
        // "+01:00" fails even for the same instant.
        bool Stamp(DateTimeOffset? timestamp, DateTimeOffset reference) =>
            timestamp is null ||
            (timestamp.Value.Offset == TimeSpan.Zero &&
             timestamp.Value >= DateTimeOffset.UnixEpoch &&
             timestamp.Value <= reference.AddMinutes(2));

        // ObservedAtUtc is checked like Stamp but cannot be absent. "?? \"\"" makes a null token
        // fail, because the pattern needs at least one character. The outbox age limit of
        // 2,592,000 seconds is 30 days. Only AvailableVersion and LastErrorCode may be null among
        // these strings.
        return value.ObservedAtUtc.Offset == TimeSpan.Zero &&
               value.ObservedAtUtc >= DateTimeOffset.UnixEpoch &&
               value.ObservedAtUtc <= now.AddMinutes(2) &&
               TokenPattern().IsMatch(value.PublicVersion ?? "") &&
               TokenPattern().IsMatch(value.BuildRevision ?? "") &&
               Known(value.AppStartStatus, TechnicalHealthValues.AppStart) &&
               Known(value.BindingState, TechnicalHealthValues.Binding) &&
               Known(value.SyncState, TechnicalHealthValues.Sync) &&
               TokenPattern().IsMatch(value.ApiProtocol ?? "") &&
               Known(value.ServerCompatibilityState, TechnicalHealthValues.Compatibility) &&
               Stamp(value.LastSuccessfulBootstrapUtc, now) &&
               Stamp(value.LastSuccessfulApiContactUtc, now) &&
               Stamp(value.LastSuccessfulSyncUtc, now) &&
               value.PendingOutboxCount is >= 0 and <= 100_000 &&
               value.OldestPendingOutboxAgeSeconds is null or >= 0 and <= 2_592_000 &&
               value.Update is not null &&
               Known(value.Update.State, TechnicalHealthValues.Update) &&
               Stamp(value.Update.LastCheckUtc, now) &&
               TokenPattern().IsMatch(value.Update.InstalledVersion ?? "") &&
               (value.Update.AvailableVersion is null || TokenPattern().IsMatch(value.Update.AvailableVersion)) &&
               TokenPattern().IsMatch(value.Update.Result ?? "") &&
               value.Errors is not null &&
               value.Errors.CrashCountWindow is >= 0 and <= 10_000 &&
               value.Errors.ErrorCountWindow is >= 0 and <= 10_000 &&
               (value.Errors.LastErrorCode is null || ErrorCodePattern().IsMatch(value.Errors.LastErrorCode)) &&
               Stamp(value.Errors.LastErrorAtUtc, now);
    }
}
