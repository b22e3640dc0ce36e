/*
 * Outcomes of the update flow, covering the check, download, integrity and signature verification,
 * installation, and cases where it is blocked or deferred.
 */
namespace ZALDEREL.Checklist.Application.Updates;

public enum UpdateStatus
{
    Disabled,
    NoUpdate,
    Available,
    Deferred,
    InvalidManifest,
    CheckUnavailable,
    DownloadFailed,
    IntegrityFailed,
    SignatureFailed,
    InstallerFailed,
    Installed,
    ReplayRejected,
    Busy,
    PendingWork,
    InstallHandedOff
}
