/*
 * Two discount kinds with explicit values; Percentage, at 0, is the default.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum BillingDiscountType
{
    Percentage = 0,
    FixedAmount = 1
}
