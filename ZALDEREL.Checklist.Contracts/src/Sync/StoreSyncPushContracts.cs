/*
 * Builds a SHA-256 fingerprint of a metric definition and declares the request body for a store
 * sync push. Compute turns the definition's fields into a fixed-order string array with
 * invariant-culture formatting, serializes that array as JSON, hashes the UTF-8 bytes and returns
 * the hash as uppercase hex. Equal inputs give equal fingerprints, so the field order and formats
 * here have to stay as they are.
 */
namespace ZALDEREL.Checklist.Contracts.Sync;

using ZALDEREL.Checklist.Contracts.Telemetry;
using global::System.Security.Cryptography;
using global::System.Text;
using global::System.Text.Json;

public sealed record StoreSyncPushRequest(
    IReadOnlyList<StoreSyncPushItemDto> Items);

public static class MetricDefinitionFingerprint
{
    /// <summary>
    /// Adding, removing or reordering array entries changes every fingerprint. Name is trimmed and
    /// passed through without a null check, so a null name throws. Description and unit go through
    /// Clean, so null, "" and "  " hash identically.
    /// </summary>
    public static string Compute(
        Guid id,
        string name,
        string? description,
        int executionType,
        int dayBlock,
        int scheduleType,
        TimeOnly? scheduledTime,
        int? scheduledDayOfWeek,
        int? scheduledDayOfMonth,
        DateOnly? oneTimeDate,
        int monthlyWindowDays,
        string? metricUnit,
        bool numberAllowsFraction,
        decimal? numberMinimum,
        decimal? numberMaximum,
        bool answerRequired,
        int textMaxLength)
    {
        var invariant = global::System.Globalization.CultureInfo.InvariantCulture;
        // "G29" drops trailing zeros, so 1.50m and 1.5m both give "1.5". The seven-digit time
        // format keeps full tick precision.
        var fingerprintSource = new[]
        {
            "metric-definition-v1",
            id.ToString("N"),
            name.Trim(),
            Clean(description),
            executionType.ToString(invariant),
            dayBlock.ToString(invariant),
            scheduleType.ToString(invariant),
            scheduledTime?.ToString("HH:mm:ss.fffffff", invariant),
            scheduledDayOfWeek?.ToString(invariant),
            scheduledDayOfMonth?.ToString(invariant),
            oneTimeDate?.ToString("yyyy-MM-dd", invariant),
            monthlyWindowDays.ToString(invariant),
            Clean(metricUnit),
            numberAllowsFraction ? "1" : "0",
            numberMinimum?.ToString("G29", invariant),
            numberMaximum?.ToString("G29", invariant),
            answerRequired ? "1" : "0",
            textMaxLength.ToString(invariant)
        };

        // A JSON array separates its elements, so ["a,b"] and ["a","b"] hash differently. Null
        // entries become JSON null, which differs from "".
        var json = JsonSerializer.Serialize(fingerprintSource);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(json));
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Blank or whitespace input becomes null, and other values are trimmed, so " kg " and "kg"
    /// match.
    /// </summary>
    private static string? Clean(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
