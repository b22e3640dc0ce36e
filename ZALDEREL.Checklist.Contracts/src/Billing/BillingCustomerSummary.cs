/*
 * Summarizes billing access, license limits, renewal pricing and payment history in one immutable
 * value.
 */
namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// The trailing parameters default to null, so callers may omit the active store count and license
/// notices.
/// </summary>
public sealed record BillingCustomerSummary(
    string AccessStatus,
    DateTimeOffset? PaidThroughUtc,
    int? LicensedStoreLocationCount,
    bool UnlimitedStoreLocations,
    DateTime? NextRenewalAtUtc,
    long? ExpectedRenewalAmountMinor,
    DateTime? PriceCalculatedAtUtc,
    bool AutoRenewEnabled,
    bool RecurringAvailable,
    IReadOnlyList<BillingPaymentHistoryRow> Payments,
    int? ActiveStoreLocationCount = null,
    IReadOnlyList<BillingLicenseNotice>? LicenseNotices = null);
