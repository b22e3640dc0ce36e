/*
 * Shows the store location picker modally, with cancel optionally allowed, and returns the id the
 * window holds once it closes. The returned task is already complete.
 */
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

public sealed class StoreLocationSelectionDialogService : IStoreLocationSelectionDialogService
{
    public Task<Guid?> SelectAsync(
        IReadOnlyList<OnlineStoreLocation> locations,
        Guid? selectedLocationId,
        bool allowCancel = true)
    {
        var window = new StoreLocationSelectionWindow(locations, selectedLocationId, allowCancel);
        window.ShowDialog();
        return Task.FromResult(window.SelectedLocationId);
    }
}
