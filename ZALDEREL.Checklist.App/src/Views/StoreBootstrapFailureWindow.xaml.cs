/*
 * Dialog reporting that store startup failed, offering retry and exit, plus offline use when
 * canUseOffline is true and support when the optional service allows it. Each choice button
 * records a StoreBootstrapFailureChoice in Choice and closes the window, so the outcome travels in
 * Choice rather than DialogResult.
 */
using System.Windows;
using ZALDEREL.Checklist.App.Services;

namespace ZALDEREL.Checklist.App.Views;

public partial class StoreBootstrapFailureWindow : Window
{
    private readonly IClientSupportService? _support;

    public StoreBootstrapFailureWindow(
        string message,
        bool canUseOffline = false,
        IClientSupportService? support = null)
    {
        _support = support;
        InitializeComponent();
        // A null message is replaced by a fixed default text.
        MessageText.Text = message ?? "Проверьте подключение к серверу и повторите попытку.";
        OfflineButton.Visibility = canUseOffline
            ? Visibility.Visible
            : Visibility.Collapsed;
        SupportButton.Content = support?.ButtonText.ToUpperInvariant();
        SupportButton.Visibility = support?.IsVisible(SupportEntryPoint.NetworkFailure) == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Holds the enum's default value if the window is closed without pressing a choice button.
    /// </summary>
    public StoreBootstrapFailureChoice Choice { get; private set; }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        Choice = StoreBootstrapFailureChoice.Retry;
        Close();
    }

    private void Offline_Click(object sender, RoutedEventArgs e)
    {
        Choice = StoreBootstrapFailureChoice.Offline;
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Choice = StoreBootstrapFailureChoice.Exit;
        Close();
    }

    private async void Support_Click(object sender, RoutedEventArgs e)
    {
        if (_support is not null)
            await _support.OpenAsync(SupportEntryPoint.NetworkFailure);
    }
}
