/*
 * Dialog shown when the server cannot be reached: Retry closes it with DialogResult true and Exit
 * with false. An optional support service supplies the upper-cased button text, and the button is
 * shown only when the service reports it visible for NetworkFailure.
 */
using System.Windows;
using ZALDEREL.Checklist.App.Services;

namespace ZALDEREL.Checklist.App.Views;

public partial class ServerUnavailableWindow : Window
{
    private readonly IClientSupportService? _support;

    public ServerUnavailableWindow(IClientSupportService? support = null)
    {
        _support = support;
        InitializeComponent();
        SupportButton.Content = support?.ButtonText.ToUpperInvariant();
        SupportButton.Visibility = support?.IsVisible(SupportEntryPoint.NetworkFailure) == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void RetryButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void ExitButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private async void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_support is not null)
            await _support.OpenAsync(SupportEntryPoint.NetworkFailure);
    }
}
