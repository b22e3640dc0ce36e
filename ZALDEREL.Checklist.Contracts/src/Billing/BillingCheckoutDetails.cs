/*
 * Carries one checkout order's plan, pricing, status and timestamps as an immutable value.
 */
namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// Amounts are whole minor currency units held as long; PaidAtUtc and PaymentUrl may be null.
/// </summary>
public sealed record BillingCheckoutDetails(
    Guid CheckoutOrderId,
    long CheckoutNumber,
    string Status,
    string PlanDisplayName,
    int DurationMonths,
    int LicensedStoreLocationCount,
    long BaseAmountMinor,
    long DiscountAmountMinor,
    long FinalAmountMinor,
    string Currency,
    string? DiscountDisplayName,
    bool AutoRenewRequested,
    DateTime CreatedAtUtc,
    DateTime ExpiresAtUtc,
    DateTime? PaidAtUtc,
    string? PaymentUrl);
