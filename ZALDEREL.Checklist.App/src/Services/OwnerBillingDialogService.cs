/*
 * Shows the billing window modally, owned by the application's main window, and passes the billing
 * gateway straight to the window.
 */
using System.Windows;
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.App.Services;

public sealed class OwnerBillingDialogService : IOwnerBillingDialogService
{
    private readonly ICustomerBillingGateway _gateway;

    public OwnerBillingDialogService(ICustomerBillingGateway gateway)
    {
        _gateway = gateway;
    }

    public void Show()
    {
        var window = new OwnerBillingWindow(_gateway)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        window.ShowDialog();
    }
}
