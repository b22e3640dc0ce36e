/*
 * Rule read confirmation is never allowed while the administrative session is unlocked and is
 * always allowed in owner-delegated employee mode. Otherwise it is allowed for everyone except an
 * owner user account, including when the context or its session is null.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

public static class RuleReadConfirmationAccess
{
    public static bool IsAllowed(
        IOwnerPinService ownerPinService,
        IOnlineSessionContext? onlineSessionContext,
        bool ownerDelegatedEmployeeMode = false)
    {
        if (ownerPinService.IsAdministrativeSessionUnlocked)
            return false;

        if (ownerDelegatedEmployeeMode)
            return true;

        var session = onlineSessionContext?.Session;
        return !(session?.PrincipalType == RuntimePrincipalType.UserAccount
            && session.EmployeeRole == EmployeeRole.Owner);
    }
}
