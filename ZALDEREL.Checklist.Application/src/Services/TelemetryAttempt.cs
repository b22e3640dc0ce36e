/*
 * Possible results of one telemetry send attempt.
 */
namespace ZALDEREL.Checklist.Application.Services;

public enum TelemetryAttempt { NotDue, NoSession, Sent, Deferred }
