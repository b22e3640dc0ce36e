/*
 * Dialog contract for archiving a store location: a management view, a yes/no confirmation by
 * name, and an error shown from an archive status.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

public interface IStoreLocationArchiveDialogService
{
    void ShowManagement();
    bool ConfirmArchive(string storeLocationName);
    void ShowError(StoreLocationArchiveStatus status);
}
