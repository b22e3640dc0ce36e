using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public static class AdministrativeAccess
{
    /// <summary>
    /// A signed-in owner needs no PIN, and other signed-in roles are refused. Store devices and
    /// absent or other sessions need an unlocked PIN. A missing entitlement permits the change.
    /// </summary>
    public static bool IsAllowed(IOwnerPinService pin, IOnlineSessionContext context)=>context?.Session switch
    {
        {PrincipalType:RuntimePrincipalType.UserAccount} session=>session.EmployeeRole==EmployeeRole.Owner&&(session.Entitlement?.OwnerMutationAllowed??true),
        {PrincipalType:RuntimePrincipalType.StoreDevice} session=>pin.IsAdministrativeSessionUnlocked&&(session.Entitlement?.StoreDeviceMutationAllowed??true),
        _=>pin.IsAdministrativeSessionUnlocked
    };
    /// <summary>
    /// Activity is recorded only after the check passes.
    /// </summary>
    public static void Ensure(IOwnerPinService pin,IOnlineSessionContext context){if(!IsAllowed(pin,context))throw new ChecklistValidationException("Административная сессия завершена. Войдите снова.");pin.RecordAdministrativeActivity();}
}
