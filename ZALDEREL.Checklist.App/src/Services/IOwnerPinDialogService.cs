namespace ZALDEREL.Checklist.App.Services;

public interface IOwnerPinDialogService
{
    /// <summary>
    /// True when the owner PIN session is unlocked, at once or after the PIN dialog.
    /// </summary>
    Task<bool> EnsureAdministrativeAccessAsync();

    /// <summary>
    /// Sets the PIN when none is configured, otherwise changes it. True when the dialog succeeded.
    /// </summary>
    Task<bool> ChangePinAsync();
}
