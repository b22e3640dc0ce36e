/*
 * Holds the billing API paths as constants and builds per-checkout paths by appending a checkout
 * id to the checkout prefix.
 */
using System;

namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>HTTP roots for Checklist billing.</summary>
public static class BillingRoutes
{
    public const string WebhookRoot = "/api/billing/webhooks";

    public const string PlatformPlans = "/api/platform/billing/plans";
    public const string Plans = "/api/billing/plans";
    public const string Quote = "/api/billing/quote";
    public const string Checkout = "/api/billing/checkout";
    /// <summary>
    /// Ends in a slash because CheckoutById appends the id with no separator.
    /// </summary>
    public const string CheckoutPrefix = "/api/billing/checkout/";
    public const string History = "/api/billing/history";
    public const string RobokassaResult = "/api/billing/robokassa/result";
    public const string RobokassaSuccess = "/api/billing/robokassa/success";
    public const string RobokassaFail = "/api/billing/robokassa/fail";
    public const string PlatformPromos = "/api/platform/billing/promocodes";

    /// <summary>
    /// Format D gives 32 hex digits in hyphenated groups, with no braces.
    /// </summary>
    public static string CheckoutById(Guid id) => $"{CheckoutPrefix}{id:D}";

    /// <summary>
    /// Yields the CheckoutById path with /dev-complete appended.
    /// </summary>
    public static string DevelopmentComplete(Guid id) => $"{CheckoutById(id)}/dev-complete";
}
