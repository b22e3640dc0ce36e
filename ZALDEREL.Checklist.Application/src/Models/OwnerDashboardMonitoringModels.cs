/*
 * Records carrying owner PIN outcomes and PIN state, plus a per-day store monitoring snapshot that
 * pairs a history day and latest climate reading with a list of per-day morning and evening
 * climate records.
 */
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.Application.Models;

public sealed record OwnerPinResult(bool Succeeded, string ErrorMessage, TimeSpan? RetryAfter = null)
{
    public static OwnerPinResult Success()
    {
        // Success carries an empty error message and no retry delay.
        return new OwnerPinResult(true, string.Empty);
    }

    public static OwnerPinResult Failure(string errorMessage, TimeSpan? retryAfter = null)
    {
        return new OwnerPinResult(false, errorMessage, retryAfter);
    }
}

public sealed record OwnerStoreDayMonitoringSnapshot(
    DateOnly WorkDate,
    HistoryDaySnapshot Day,
    LatestClimateReading LatestClimate,
    bool ClimateMonitoringEnabled)
{
    /// <summary>
    /// Defaults to an empty array, so readers need no null check when the list isn't set.
    /// </summary>
    public IReadOnlyList<OwnerClimateHistoryDay> ClimateHistory { get; init; } = Array.Empty<OwnerClimateHistoryDay>();
}

/// <summary>
/// Either reading may be null.
/// </summary>
public sealed record OwnerClimateHistoryDay(
    DateOnly WorkDate,
    ClimateHistoryRecord? Morning,
    ClimateHistoryRecord? Evening);

public sealed record OwnerPinState(
    bool IsConfigured,
    bool IsAdministrativeSessionUnlocked,
    TimeSpan? RetryAfter);
