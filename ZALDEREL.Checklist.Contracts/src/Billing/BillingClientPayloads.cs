using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>Архивированная точка в уведомлении о лимите лицензии.</summary>
public sealed record BillingArchivedStore(Guid StoreLocationId, string Name);

/// <summary>
/// Сообщение о перерасчёте лицензии.
/// </summary>
public sealed record BillingLicenseNotice(
    Guid AuditId,
    DateTime OccurredAtUtc,
    int LicensedCount,
    IReadOnlyList<BillingArchivedStore> Stores,
    string Reason);

/// <summary>История платежей.</summary>
public sealed record BillingPaymentHistoryRow(
    DateTime OccurredAtUtc,
    string PlanDisplayName,
    int? LicensedStoreLocationCount,
    long BaseAmountMinor,
    long DiscountAmountMinor,
    long PaidAmountMinor,
    string Currency,
    string Status);
