/*
 * Dialog contract for creating a store location: an asynchronous name prompt that may return null,
 * an error shown from a creation status, and a refresh-pending notice.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

public interface IStoreLocationCreationDialogService
{
    Task<string?> RequestNameAsync();

    void ShowError(StoreLocationCreationStatus status);

    void ShowCreatedRefreshPending();
}
