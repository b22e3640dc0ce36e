namespace ZALDEREL.Checklist.App.Services;

public interface IOwnerModeWindowCloser
{
    /// <summary>
    /// Closes every open owner-mode dialog; the main window stays.
    /// </summary>
    void CloseOwnerModeWindows();
}
