/*
 * Immutable record holding the fields needed to create a platform promo code, bound from JSON by
 * System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// JSON properties that match no member make deserialization throw instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PlatformPromoCodeCreateRequest(
    string Code,
    string DisplayName,
    string? InternalDescription,
    string DiscountType,
    long DiscountValue,
    DateTime ValidFromUtc,
    DateTime ValidUntilUtc,
    IReadOnlyList<string> ApplicablePlanIds,
    bool FirstPurchaseOnly,
    bool RenewalOnly,
    int? MaxRedemptionsTotal,
    int? MaxRedemptionsPerOrganization);
