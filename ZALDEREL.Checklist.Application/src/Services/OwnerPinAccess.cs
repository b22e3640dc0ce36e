using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Single owner-only gate for the store employee update PIN.
/// </summary>
public static class OwnerPinAccess
{
    public const string DeniedMessage = "Настройка PIN доступна только после входа владельца.";

    public static bool IsAllowed(IOnlineSessionContext? context)
    {
        // Without an online session (the offline client has none), PIN setup is allowed.
        var session = context?.Session;
        if (session is null)
            return true;

        if (session.PrincipalType != RuntimePrincipalType.UserAccount
            || session.EmployeeRole != EmployeeRole.Owner)
        {
            return false;
        }

        // A missing entitlement does not block the owner.
        return session.Entitlement?.OwnerMutationAllowed ?? true;
    }

    /// <summary>
    /// Unlocking is refused only when the entitlement explicitly forbids owner mutation.
    /// </summary>
    public static bool CanUnlockAdministrativeSession(IOnlineSessionContext? context) =>
        context?.Session is null || context.Session.Entitlement?.OwnerMutationAllowed != false;
}
