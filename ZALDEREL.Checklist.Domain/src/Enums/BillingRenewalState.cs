/*
 * Renewal states with explicit values; Unknown, at 0, is what an unset value reads as.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum BillingRenewalState
{
    Unknown = 0,
    Enabled = 1,
    CancelledAtPeriodEnd = 2
}
