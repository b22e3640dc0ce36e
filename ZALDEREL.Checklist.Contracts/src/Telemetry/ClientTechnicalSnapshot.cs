/*
 * Defines immutable records that describe a client's technical health at one moment: its versions,
 * binding, last contact and sync times, outbox backlog, update health and error counts.
 * ClientTechnicalSnapshot nests one TechnicalUpdateHealth and one TechnicalErrorSummary.
 * TechnicalHealthValues lists the allowed strings for the state fields, but the records do not
 * check their values against those lists.
 */
using System;
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Telemetry;

/// <summary>
/// Deserializing JSON with a property not declared here throws a JsonException instead of dropping
/// the property, and the nested records apply the same rule.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ClientTechnicalSnapshot(
    DateTimeOffset ObservedAtUtc,
    string PublicVersion,
    string BuildRevision,
    string AppStartStatus,
    string BindingState,
    DateTimeOffset? LastSuccessfulBootstrapUtc,
    DateTimeOffset? LastSuccessfulApiContactUtc,
    DateTimeOffset? LastSuccessfulSyncUtc,
    int PendingOutboxCount,
    long? OldestPendingOutboxAgeSeconds,
    string SyncState,
    string ApiProtocol,
    string ServerCompatibilityState,
    TechnicalUpdateHealth Update,
    TechnicalErrorSummary Errors);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record TechnicalUpdateHealth(
    string State,
    DateTimeOffset? LastCheckUtc,
    string InstalledVersion,
    string AvailableVersion,
    string Result);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record TechnicalErrorSummary(
    int CrashCountWindow,
    int ErrorCountWindow,
    string LastErrorCode,
    DateTimeOffset? LastErrorAtUtc);

/// <summary>
/// Every list ends with "Unknown", so there is a value to use for any state the client cannot
/// determine.
/// </summary>
public static class TechnicalHealthValues
{
    public static readonly string[] AppStart = ["Running", "StartupFailed", "Unknown"];
    public static readonly string[] Binding = ["Bound", "Revoked", "Unknown", "NotApplicable"];
    public static readonly string[] Sync = [
        "Offline", "Connecting", "Online", "SyncPending", "Syncing", "SyncSucceeded",
        "SyncFailed", "AuthRequired", "EntitlementBlocked", "ServerUnavailable", "Unknown"
    ];
    public static readonly string[] Compatibility = ["Compatible", "Incompatible", "Unknown"];
    public static readonly string[] Update = [
        "Disabled", "Idle", "Checking", "Available", "Deferred", "Downloading", "Verified",
        "Installing", "Succeeded", "Failed", "RecoveryRequired", "Unknown"
    ];
}
