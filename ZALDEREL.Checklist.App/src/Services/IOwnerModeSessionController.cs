namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// The owner mode the inactivity coordinator watches and ends.
/// </summary>
public interface IOwnerModeSessionController
{
    OwnerModeKind CurrentMode { get; }

    event EventHandler ModeChanged;

    Task<bool> CanTrackCurrentModeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// True when the computer is back in employee mode.
    /// </summary>
    Task<bool> ReturnToEmployeeAsync(CancellationToken cancellationToken = default);

    void RecordUserActivity();

    void LockAdministrativeSession();

    void PrepareForSessionEnding();
}
