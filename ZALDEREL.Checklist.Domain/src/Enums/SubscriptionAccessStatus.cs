/*
 * Subscription access states from 0 to 3; Active, at 0, is the default.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum SubscriptionAccessStatus
{
    Active = 0,
    GracePeriod = 1,
    Suspended = 2,
    Archived = 3
}
