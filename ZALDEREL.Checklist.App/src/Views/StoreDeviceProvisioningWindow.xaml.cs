/*
 * Shows the activation code for a store device together with the store location name and the
 * code's expiry formatted in the local time zone. The code value is kept in a field so Copy can
 * put it on the clipboard. A support button appears only when the optional support service reports
 * it visible for the Owner entry point.
 */
using System.Windows;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Views;

public partial class StoreDeviceProvisioningWindow : Window
{
    private readonly string _activationCode;
    private readonly IClientSupportService? _support;

    public StoreDeviceProvisioningWindow(
        StoreDeviceActivationCode activationCode,
        string storeLocationName,
        IClientSupportService? support = null)
    {
        _support = support;
        InitializeComponent();
        _activationCode = activationCode.Value;
        StoreLocationText.Text = storeLocationName;
        ActivationCodeText.Text = activationCode.Value;
        ExpiryText.Text = ActivationExpiryText.Format(
            activationCode.ExpiresAtUtc,
            TimeZoneInfo.Local);
        SupportButton.Content = support?.ButtonText.ToUpperInvariant();
        SupportButton.Visibility = support?.IsVisible(SupportEntryPoint.Owner) == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        Clipboard.SetText(_activationCode);
        CopyStatusText.Text = "Код скопирован";
    }

    private async void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_support is not null)
            await _support.OpenAsync(SupportEntryPoint.Owner);
    }
}
