/*
 * Where a billing discount comes from; None, at 0, is the default value.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum BillingDiscountSource
{
    None = 0,
    PromoCode = 1,
    Personal = 2
}
