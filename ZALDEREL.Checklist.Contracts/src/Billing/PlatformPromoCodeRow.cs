/*
 * Immutable record describing one existing promo code, adding its Id, IsActive flag and UsedCount
 * to the fields given at creation.
 */
namespace ZALDEREL.Checklist.Contracts.Billing;

public sealed record PlatformPromoCodeRow(
    Guid Id,
    string Code,
    string DisplayName,
    string DiscountType,
    long DiscountValue,
    DateTime ValidFromUtc,
    DateTime ValidUntilUtc,
    bool IsActive,
    IReadOnlyList<string> ApplicablePlanIds,
    bool FirstPurchaseOnly,
    bool RenewalOnly,
    int? MaxRedemptionsTotal,
    int? MaxRedemptionsPerOrganization,
    int UsedCount);
