/*
 * Immutable records for two kinds of platform refund review: a receipt review keyed by receipt and
 * evidence references, and a partial review naming payment, request, amount and flags.
 */
using System;

namespace ZALDEREL.Checklist.Contracts.Platform
{
    public sealed record PlatformRefundReceiptReview(
        string ReceiptReference,
        string EvidenceReference);

    public sealed record PlatformPartialRefundReview(
        Guid PaymentId,
        Guid RequestId,
        long AmountMinor,
        bool IsTest,
        string EvidenceReference,
        bool OriginalOrderVerified);
}
