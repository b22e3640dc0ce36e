/*
 * Lists checkout states with explicit values from 0 to 5; Created, at 0, is the default.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum BillingCheckoutStatus
{
    Created = 0,
    AwaitingPayment = 1,
    Paid = 2,
    Failed = 3,
    Expired = 4,
    Cancelled = 5
}
