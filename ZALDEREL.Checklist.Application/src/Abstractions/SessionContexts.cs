using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Abstractions;

public interface ICurrentLocationContext
{
    Guid LocationId { get; }
}

public interface ICurrentEmployeeContext
{
    Guid? EmployeeId { get; }
}

/// <summary>
/// The signed-in user or store device. It is also the current location and employee, so the
/// repositories follow a session change without being told.
/// </summary>
public interface IOnlineSessionContext : ICurrentLocationContext, ICurrentEmployeeContext
{
    OnlineSession? Session { get; }

    event EventHandler? SessionChanged;

    void SetSession(OnlineSession session);

    void Clear();
}

/// <summary>
/// The owner working a store as its employee on a PC that is not bound to that store.
/// </summary>
public interface IOwnerDelegatedEmployeeModeContext
{
    bool IsActive { get; }

    Guid? StoreLocationId { get; }

    /// <summary>
    /// The zone of the delegated store, or null while its offset is unknown.
    /// </summary>
    TimeZoneInfo? StoreTimeZone { get; }

    event EventHandler? ModeChanged;

    bool Enter(Guid storeLocationId);

    void Exit();

    void PreserveForOwnerReturn();

    void ObserveStoreUtcOffset(Guid storeLocationId, short utcOffsetMinutes);
}
