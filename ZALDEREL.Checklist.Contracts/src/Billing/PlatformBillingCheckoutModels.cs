namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// Заказ платформенного billing checkout.
/// </summary>
public sealed record PlatformBillingCheckoutRow(
    Guid Id,
    long CheckoutNumber,
    string BillingPlanId,
    int LicensedStoreLocationCount,
    long BaseAmountMinor,
    long DiscountAmountMinor,
    long FinalAmountMinor,
    string Currency,
    string DiscountSource,
    string DiscountDisplayName,
    string Status,
    DateTime CreatedAtUtc,
    DateTime ExpiresAtUtc,
    DateTime? PaidAtUtc);

/// <summary>
/// Активная или historical резервация скидки billing checkout.
/// </summary>
public sealed record PlatformDiscountReservationRow(
    Guid Id,
    Guid CheckoutOrderId,
    string Source,
    string Status,
    DateTime ReservedAtUtc,
    DateTime ExpiresAtUtc,
    DateTime? ReleasedAtUtc,
    DateTime? ConsumedAtUtc);

/// <summary>
/// Redemption строки использования billing-скидки после успешной оплаты.
/// </summary>
public sealed record PlatformDiscountRedemptionRow(
    Guid Id,
    Guid CheckoutOrderId,
    Guid BillingPaymentId,
    string Source,
    long BaseAmountMinor,
    long DiscountAmountMinor,
    long FinalAmountMinor,
    DateTime RedeemedAtUtc);
