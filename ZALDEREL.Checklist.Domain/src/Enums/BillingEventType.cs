/*
 * Four billing event kinds with explicit values; PaymentSucceeded, at 0, is the default.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum BillingEventType
{
    PaymentSucceeded = 0,
    PaymentFailed = 1,
    SubscriptionCancelled = 2,
    RefundSucceeded = 3
}
