/*
 * Organization entitlement states from 0 to 5; PartnerPilot, at 0, is the default.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum OrganizationEntitlementStatus
{
    PartnerPilot = 0,
    Trial = 1,
    Active = 2,
    GracePeriod = 3,
    Suspended = 4,
    Archived = 5
}
