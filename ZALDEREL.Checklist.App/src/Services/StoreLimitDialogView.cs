/*
 * Shows the store limit window modally and returns true only when it closes with a positive
 * result.
 */
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Contracts.Billing;

namespace ZALDEREL.Checklist.App.Services;

public sealed class StoreLimitDialogView : IStoreLimitDialogView
{
    private readonly ICustomerBillingGateway _gateway;

    public StoreLimitDialogView(ICustomerBillingGateway gateway)
    {
        _gateway = gateway;
    }

    public bool Show(BillingCustomerSummary? summary)
    {
        var window = new StoreLimitWindow(_gateway, summary);
        // The owner is the currently active visible window rather than the main window, so the
        // limit window can sit over another open dialog. With no such window it opens unowned.
        if (System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>()
                .FirstOrDefault(x => x.IsActive && x.IsVisible) is { } owner)
            window.Owner = owner;
        return window.ShowDialog() == true;
    }
}
