/*
 * Declares immutable records carrying platform payment, audit, refund-link and receipt-review
 * values; they hold data only, compare by value, and have no behaviour of their own.
 */
using System;

namespace ZALDEREL.Checklist.Contracts.Platform;

/// <summary>
/// The six refund values default to null, so a payment can be created from its first nine arguments
/// alone.
/// </summary>
public sealed record PlatformFiscalPayment(Guid Id, Guid? CheckoutOrderId, string Provider, string ProviderPaymentReference, string Status, long AmountMinor, string Currency, DateTime? PeriodStartUtc, DateTime? PeriodEndUtc, Guid? RefundRequestId = null, string? RefundState = null, long? RefundedAmountMinor = null, DateTime? RefundObservedAtUtc = null, string? RefundEvidenceReference = null, string? RefundReceiptReference = null);
public sealed record PlatformFiscalAudit(Guid Id, string Action, DateTime OccurredAtUtc, string DetailsJson);
public sealed record PlatformRefundLink(Guid PaymentId, Guid RequestId, bool IsTest, string EvidenceReference, bool OriginalOrderAndFullAmountVerified);
public sealed record PlatformReceiptReview(Guid ReviewId, Guid OrderId, bool IsTest, string State, string EvidenceReference, string ReceiptReference);
