using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Delegated employee mode: the signed-in owner works one of the organization's stores as its
/// employee. The mode ends when the session leaves that store, unless the owner's own return was
/// announced first.
/// </summary>
public sealed class OwnerDelegatedEmployeeModeContext : IOwnerDelegatedEmployeeModeContext
{
    private readonly IOnlineSessionContext _sessions;
    private readonly Dictionary<Guid, short> _utcOffsets = [];
    private readonly object _gate = new();
    private Guid? _storeLocationId;
    private bool _preservedForOwnerReturn;

    public OwnerDelegatedEmployeeModeContext(IOnlineSessionContext sessions)
    {
        _sessions = sessions;
        _sessions.SessionChanged += (_, _) =>
        {
            if (IsActive && !_preservedForOwnerReturn && _sessions.Session?.SelectedStoreLocationId != StoreLocationId)
                Exit();
        };
    }

    public bool IsActive => StoreLocationId is not null;

    public Guid? StoreLocationId
    {
        get { lock (_gate) return _storeLocationId; }
    }

    public TimeZoneInfo? StoreTimeZone
    {
        get
        {
            lock (_gate)
            {
                return _storeLocationId is { } location && _utcOffsets.TryGetValue(location, out var minutes)
                    ? TimeZoneInfo.CreateCustomTimeZone($"store-{minutes}", TimeSpan.FromMinutes(minutes), null, null)
                    : null;
            }
        }
    }

    public event EventHandler? ModeChanged;

    /// <summary>
    /// Only the signed-in owner, with that store selected, can enter.
    /// </summary>
    public bool Enter(Guid storeLocationId)
    {
        if (_sessions.Session is not { PrincipalType: RuntimePrincipalType.UserAccount, EmployeeRole: EmployeeRole.Owner } session
            || session.SelectedStoreLocationId != storeLocationId)
        {
            return false;
        }

        lock (_gate)
        {
            _storeLocationId = storeLocationId;
            _preservedForOwnerReturn = false;
        }

        ModeChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public void Exit()
    {
        lock (_gate)
        {
            if (_storeLocationId is null)
                return;
            _storeLocationId = null;
            _preservedForOwnerReturn = false;
        }

        ModeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Keeps the mode through the session changes of the owner signing in again, until Exit.
    /// </summary>
    public void PreserveForOwnerReturn()
    {
        lock (_gate)
            _preservedForOwnerReturn = _storeLocationId is not null;
    }

    public void ObserveStoreUtcOffset(Guid storeLocationId, short utcOffsetMinutes)
    {
        lock (_gate)
            _utcOffsets[storeLocationId] = utcOffsetMinutes;
    }
}
