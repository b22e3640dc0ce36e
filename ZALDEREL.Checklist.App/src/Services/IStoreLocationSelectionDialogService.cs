/*
 * Asynchronous picker over a list of online store locations that returns the chosen id or null.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

public interface IStoreLocationSelectionDialogService
{
    /// <summary>
    /// Both the preselected id and the result are nullable, and allowCancel is true unless the
    /// caller passes false.
    /// </summary>
    Task<Guid?> SelectAsync(
        IReadOnlyList<OnlineStoreLocation> locations,
        Guid? selectedLocationId,
        bool allowCancel = true);
}
