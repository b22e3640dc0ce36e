/*
 * Subscription plans from 0 to 3; PartnerPilot, at 0, is the default.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum SubscriptionPlan
{
    PartnerPilot = 0,
    Trial = 1,
    Monthly = 2,
    Annual = 3
}
