/*
 * Payment outcomes with explicit values; Succeeded, at 0, is the default.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum BillingPaymentStatus
{
    Succeeded = 0,
    Failed = 1,
    Refunded = 2
}
