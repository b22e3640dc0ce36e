/*
 * Dialog telling the user a store limit was reached; Billing closes it with DialogResult true and
 * Close with false. When no summary is passed in, the message first shows the text for a null
 * summary and, once loaded, asks the gateway for the current one.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Contracts.Billing;
using ZALDEREL.Checklist.Infrastructure.Networking;

namespace ZALDEREL.Checklist.App.Views;

public partial class StoreLimitWindow : Window
{
    private readonly CancellationTokenSource _closed = new();

    public StoreLimitWindow(
        ICustomerBillingGateway gateway,
        BillingCustomerSummary? summary = null)
    {
        InitializeComponent();
        LimitMessage.Text = StoreLimitMessage.Text(summary);
        // Cancelling on close aborts a pending summary request and stops a late result from
        // touching the closed window.
        Closed += (_, _) => _closed.Cancel();
        if (summary is null)
            Loaded += async (_, _) =>
            {
                // The listed network, parsing, cancellation and billing failures are swallowed,
                // leaving the initial message shown.
                try
                {
                    var current = await gateway.SummaryAsync(_closed.Token);
                    if (!_closed.IsCancellationRequested)
                        LimitMessage.Text = StoreLimitMessage.Text(current);
                }
                catch (Exception exception)
                    when (exception is HttpRequestException or OperationCanceledException
                        or JsonException or IOException or CustomerBillingException)
                {
                }
            };
    }

    private void Billing_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
