/*
 * Records for a subscription's evaluated state, a change request checked against a revision
 * number, and an audit row that keeps old and new state for each operation.
 */
namespace ZALDEREL.Checklist.Contracts.Entitlements;

public sealed record SubscriptionSnapshot(
    string Plan,
    string AccessStatus,
    DateTimeOffset? StartsAtUtc,
    DateTimeOffset? EndsAtUtc,
    DateTimeOffset? GraceEndsAtUtc,
    DateTimeOffset? SuspendedAtUtc,
    DateTimeOffset? ArchivedAtUtc,
    int? RemainingDays,
    DateTimeOffset EvaluatedAtUtc,
    long Revision);

/// <summary>
/// ExpectedRevision has the same type as SubscriptionSnapshot.Revision. Plan and both dates default
/// to null when omitted.
/// </summary>
public sealed record SubscriptionChangeRequest(
    Guid OperationId,
    long ExpectedRevision,
    string Action,
    string? Plan = null,
    DateTimeOffset? PaidThroughUtc = null,
    DateTimeOffset? PeriodStartsAtUtc = null);

public sealed record SubscriptionAuditRow(
    Guid OperationId,
    string ActorKind,
    Guid? ActorId,
    string Action,
    DateTime OccurredAtUtc,
    string OldState,
    string NewState);
