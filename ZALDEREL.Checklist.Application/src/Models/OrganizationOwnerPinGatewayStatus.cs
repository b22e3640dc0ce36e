/*
 * Outcomes a gateway reports for an organization owner PIN request.
 */
namespace ZALDEREL.Checklist.Application.Models;

public enum OrganizationOwnerPinGatewayStatus
{
    Success,
    InvalidPin,
    Locked,
    NotConfigured,
    Forbidden,
    Unavailable
}
