/*
 * Three discount reservation states with explicit values; Reserved, at 0, is the default.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum BillingDiscountReservationStatus
{
    Reserved = 0,
    Consumed = 1,
    Released = 2
}
