/*
 * Immutable positional records that carry pilot readiness results, audit rows for personal-data
 * requests, and a fiscal status snapshot built from orders, payments and audit entries.
 */
namespace ZALDEREL.Checklist.Contracts.Platform;

/// <summary>
/// Record equality compares Items by list reference, so two responses holding equal rows in
/// different list instances are not equal.
/// </summary>
public sealed record PilotReadinessResponse(
    IReadOnlyList<PilotReadinessRow> Items,
    string OverallStatus,
    DateTime EvaluatedAtUtc);

public sealed record PilotReadinessRow(
    string Area,
    string Status,
    string Detail,
    bool Blocking);

public sealed record PlatformPersonalDataRequestAuditRow(
    Guid Id,
    string Status,
    string Action,
    string Notes,
    DateTime OccurredAtUtc);

public sealed record PlatformFiscalStatus(
    IReadOnlyList<PlatformFiscalOrder> Orders,
    IReadOnlyList<PlatformFiscalPayment> Payments,
    IReadOnlyList<PlatformFiscalAudit> Audit,
    string AccessStatus,
    DateTime? PaidThroughUtc,
    bool RefundProjectionApplied);

/// <summary>
/// IsTest is nullable, so consumers must handle a missing value as well as true and false.
/// </summary>
public sealed record PlatformFiscalOrder(
    Guid Id,
    long CheckoutNumber,
    string Status,
    string FiscalState,
    string ReceiptReference,
    string FailureCode,
    bool? IsTest,
    long AmountMinor,
    string Currency);
