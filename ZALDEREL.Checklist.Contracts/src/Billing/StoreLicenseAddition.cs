namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// Business proof for a store seat cohort paid through the existing provider
/// payment. It intentionally carries no payment URL or signature once stored on
/// the payment row.
/// </summary>
public sealed record StoreLicenseAddition(
    Guid BasePaymentId,
    int PreviousLicenseCount,
    int AdditionalLicenseCount,
    DateTime PeriodStartUtc,
    DateTime PeriodEndUtc,
    DateTime PricedAtUtc);
