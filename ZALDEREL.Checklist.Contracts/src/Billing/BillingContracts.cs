/*
 * Immutable records carry billing data: a request for a price quote, the priced quote itself, and
 * the legal acceptance a quote may carry.
 */
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// System.Text.Json throws when the request JSON has a property this record doesn't map, so clients
/// can't send extra fields.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BillingQuoteRequest(string BillingPlanId, int LicensedStoreLocationCount, string? PromoCode = null, string PurchaseKind = "Subscription");

/// <summary>
/// Money fields are whole minor-unit amounts held as long; trailing members are optional and
/// default to null or "None".
/// </summary>
public sealed record BillingPriceQuote(
    string PlanId,
    string PlanDisplayName,
    int DurationMonths,
    int LicensedStoreLocationCount,
    long UnitPriceMinor,
    long BaseAmountMinor,
    string DiscountType,
    string DiscountDisplayName,
    long DiscountAmountMinor,
    long FinalAmountMinor,
    string Currency,
    DateTime QuoteExpiresAtUtc,
    string DiscountSource = "None",
    Guid? QuoteId = null,
    StoreLicenseAddition? Addition = null,
    string? OfferVersion = null,
    string? PrivacyPolicyVersion = null,
    BillingOrderLegalAcceptance? LegalAcceptance = null);

/// <summary>
/// Pairs the accepted offer and privacy policy versions with the acceptance time and the accepting
/// user and organization.
/// </summary>
public sealed record BillingOrderLegalAcceptance(string OfferVersion, string PrivacyPolicyVersion, DateTime AcceptedAtUtc, Guid UserAccountId, Guid OrganizationId);
