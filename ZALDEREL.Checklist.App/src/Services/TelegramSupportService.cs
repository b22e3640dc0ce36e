using System.Diagnostics;
using System.Windows;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.Support;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// Opens the support chat in Telegram: the deep link of a support session when the backend gives
/// one, otherwise the public bot address from the backend or from the configuration.
/// </summary>
public sealed class TelegramSupportService : IClientSupportService
{
    private readonly IClientSupportGateway _gateway;
    private readonly ClientSupportOptions _options;

    public TelegramSupportService(IClientSupportGateway gateway, ClientSupportOptions options)
    {
        _gateway = gateway;
        _options = options;
    }

    public string ButtonText => ProductProfiles.Current.Support.ButtonText;

    /// <summary>
    /// Each entry point is switched on or off in the product's support profile.
    /// </summary>
    public bool IsVisible(SupportEntryPoint entryPoint)
    {
        var support = ProductProfiles.Current.Support;
        return support.UsesTelegram && entryPoint switch
        {
            SupportEntryPoint.Login => support.Login,
            SupportEntryPoint.Onboarding => support.Onboarding,
            SupportEntryPoint.Owner => support.Owner,
            SupportEntryPoint.Employee => support.Employee,
            SupportEntryPoint.NetworkFailure => support.NetworkFailure,
            SupportEntryPoint.Suspended => support.Suspended,
            _ => false
        };
    }

    public async Task OpenAsync(SupportEntryPoint entryPoint, CancellationToken cancellationToken = default)
    {
        var support = ProductProfiles.Current.Support;
        string? address = null;
        // The gateway reports every failure as Unavailable, which leaves the configured address.
        var availability = await _gateway.GetAvailabilityAsync(cancellationToken);
        if (availability.Status == ClientSupportStatus.Available)
        {
            // No diagnostic data is shared: the session only binds the chat to this product and
            // version.
            if (support.DiagnosticContextEnabled && availability.DiagnosticSessionsEnabled)
            {
                var session = await _gateway.CreateSessionAsync(
                    new CreateSupportSessionRequest(ProductProfiles.Current.Id, ApplicationVersionInfo.Version, false),
                    cancellationToken);
                address = session.DeepLink ?? session.PublicBotUrl;
            }
            address ??= availability.PublicBotUrl;
        }

        address ??= _options.PublicBotUrl;
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != "tg")
        {
            ClientMessageBox.Show(
                "Поддержка в Telegram сейчас недоступна. Повторите попытку позже.",
                support.DisplayName,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
