/*
 * Immutable positional records with no logic: a stored refresh session and the result of reading
 * it, a runtime flag, support details and one climate reading.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record StoredRefreshSession(
    Guid UserAccountId,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc,
    Guid? PreferredStoreLocationId);

/// <summary>
/// Session defaults to null, so a result can carry only a status.
/// </summary>
public sealed record SecureSessionReadResult(
    SecureSessionReadStatus Status,
    StoredRefreshSession? Session = null);

public sealed record ClientRuntimeOptions(bool OnlineAuthenticationRequired);

public sealed record ClientSupportAvailability(
    ClientSupportStatus Status,
    string? PublicBotUrl,
    bool DiagnosticSessionsEnabled);

public sealed record ClientSupportSession(
    ClientSupportStatus Status,
    string? DeepLink = null,
    string? PublicBotUrl = null,
    DateTimeOffset? ExpiresAtUtc = null);

/// <summary>
/// The reading time is a plain DateTime, so its offset in minutes is kept in a separate nullable
/// field.
/// </summary>
public sealed record ClimateHistoryRecord(
    Guid Id,
    decimal TemperatureC,
    decimal HumidityPercent,
    DateTime RecordedAtUtc,
    short? RecordedAtUtcOffsetMinutes);
