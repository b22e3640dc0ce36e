namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// Audit row for an incoming provider event.
/// Never store raw payload, raw IP, secrets, or raw PII here.
/// </summary>
public sealed record PlatformBillingEventRow(
    Guid Id,
    string ProviderKey,
    string ProviderEventId,
    string EventType,
    DateTime OccurredAtUtc,
    DateTime ReceivedAtUtc,
    DateTime? ProcessedAtUtc,
    string ProcessingStatus,
    string? SafeFailureCode,
    string? ExternalPaymentId,
    long? AmountMinor,
    string? Currency);

/// <summary>
/// Row for payment state, keyed by provider and external payment id.
/// Never store raw provider payload or PAN/CVV here.
/// </summary>
public sealed record PlatformBillingPaymentRow(
    Guid Id,
    string ProviderKey,
    string ExternalPaymentId,
    string Plan,
    long AmountMinor,
    string Currency,
    string Status,
    DateTime? BillingPeriodStartUtc,
    DateTime? BillingPeriodEndUtc,
    DateTime OccurredAtUtc);
