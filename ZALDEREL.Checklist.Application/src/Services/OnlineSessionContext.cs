using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Holds the current online session. Until one is set, and after it is cleared, the location is
/// the default one given here and there is no employee.
/// </summary>
public sealed class OnlineSessionContext(Guid defaultLocationId) : IOnlineSessionContext
{
    private OnlineSession? _session;

    public OnlineSession? Session => Volatile.Read(ref _session);

    public Guid LocationId => Session?.SelectedStoreLocationId ?? defaultLocationId;

    public Guid? EmployeeId => Session?.EmployeeId;

    public event EventHandler? SessionChanged;

    public void SetSession(OnlineSession session)
    {
        Volatile.Write(ref _session, session);
        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        // Clearing an empty context raises nothing.
        if (Interlocked.Exchange(ref _session, null) is not null)
            SessionChanged?.Invoke(this, EventArgs.Empty);
    }
}
