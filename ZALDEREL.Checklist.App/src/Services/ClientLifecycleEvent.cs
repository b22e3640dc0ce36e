namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// Written by name into the diagnostic log.
/// </summary>
public enum ClientLifecycleEvent
{
    Startup,
    Exit,
    ClientReady
}
