/*
 * Shows the owner billing dialog synchronously and returns no result.
 */
namespace ZALDEREL.Checklist.App.Services;

public interface IOwnerBillingDialogService
{
    void Show();
}
