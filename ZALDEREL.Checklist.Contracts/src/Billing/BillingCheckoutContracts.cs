/*
 * Request and response records for starting a billing checkout, exchanged as JSON; the response
 * returns the created order, its payment link and the price quote.
 */
using System;
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// Deserializing a request that carries any JSON property not mapped here throws instead of
/// silently ignoring it; a null IdempotencyKey is omitted when serializing.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record BillingCheckoutRequest(
    string BillingPlanId,
    int LicensedStoreLocationCount,
    string? PromoCode = null,
    bool AutoRenewRequested = false,
    long? ClientExpectedFinalAmountMinor = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? IdempotencyKey = null,
    string PurchaseKind = "Subscription",
    Guid? QuoteId = null,
    bool OfferAccepted = false,
    string? OfferVersion = null,
    string? PrivacyPolicyVersion = null);

public sealed record BillingCheckoutResponse(
    Guid CheckoutOrderId,
    long CheckoutNumber,
    string Status,
    string PaymentUrl,
    BillingPriceQuote Quote,
    bool AutoRenewAccepted,
    string? Message = null);
