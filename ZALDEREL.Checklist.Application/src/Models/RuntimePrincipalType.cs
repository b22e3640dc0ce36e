/*
 * Two kinds of runtime principal: user account or store device.
 */
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Models;

public enum RuntimePrincipalType
{
    UserAccount,
    StoreDevice
}
