/*
 * Groups one subscription with its billing events, payments, checkouts, discount reservations and
 * redemptions, plus whether development simulation is enabled, into one result.
 */
namespace ZALDEREL.Checklist.Contracts.Billing;

public sealed record PlatformBillingDetails(
    PlatformBillingSubscriptionRow Subscription,
    IReadOnlyList<PlatformBillingEventRow> Events,
    IReadOnlyList<PlatformBillingPaymentRow> Payments,
    IReadOnlyList<PlatformBillingCheckoutRow> Checkouts,
    IReadOnlyList<PlatformDiscountReservationRow> DiscountReservations,
    IReadOnlyList<PlatformDiscountRedemptionRow> DiscountRedemptions,
    bool DevelopmentSimulationEnabled);
