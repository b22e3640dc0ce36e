/*
 * Opens the owner's device management window and supplies the dialogs that its view model calls
 * back into: revoke confirmation, the activation-code window and creation errors. This instance is
 * passed to OwnerDevicesViewModel for that purpose. Every dialog here is modal and blocks until it
 * is closed.
 */
using System.Windows;
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Services;

public sealed class StoreDeviceProvisioningDialogService : IStoreDeviceProvisioningDialogService
{
    /// <summary>
    /// Appended to every revoke confirmation. It warns that changes not yet synchronized may stay
    /// only on the old computer.
    /// </summary>
    private const string OldDeviceDisconnectNotice =
        "Перед отключением старого устройства убедитесь, что оно было подключено к интернету и завершило синхронизацию. Несинхронизированные локальные изменения могут остаться только на старом компьютере.";

    private readonly IOnlineSessionContext _session;
    private readonly IOwnerStoreDeviceProvisioningService _service;
    private readonly IClientSupportService _supportService;

    public StoreDeviceProvisioningDialogService(IOnlineSessionContext session, IOwnerStoreDeviceProvisioningService service, IClientSupportService supportService)
    {
        _session = session;
        _service = service;
        _supportService = supportService;
    }

    public void ShowManagement()
    {
        // The window and its view model get the same session, and passing this service lets the
        // view model raise the dialogs below.
        var window = new OwnerDevicesWindow(new OwnerDevicesViewModel(_session, _service, this), _session);
        // The main window becomes the owner only when it exists and is visible, because WPF
        // refuses an owner window that has not been shown. Otherwise the dialog opens unowned.
        if (System.Windows.Application.Current?.MainWindow is { IsVisible: true } owner)
            window.Owner = owner;
        window.ShowDialog();
    }

    public bool ConfirmRevoke(string maskedDeviceId, string storeLocationName)
    {
        // ProductTerminology.Current receives two wordings that differ only in how the location is
        // named, and it decides which one applies.
        var text = ProductTerminology.Current(
            $"Отключить устройство {maskedDeviceId} магазина «{storeLocationName}»?\n\n{OldDeviceDisconnectNotice}",
            $"Отключить устройство {maskedDeviceId} точки «{storeLocationName}»?\n\n{OldDeviceDisconnectNotice}");
        // The default result is No, so only an explicit Yes returns true and lets the revoke go
        // ahead.
        return ClientMessageBox.Show(text, "Отключение устройства",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            == MessageBoxResult.Yes;
    }

    public void ShowCode(StoreDeviceActivationCode activationCode, string storeLocationName)
    {
        // This window gets no owner, unlike the management window, and it is given the support
        // service alongside the code.
        new StoreDeviceProvisioningWindow(activationCode, storeLocationName, _supportService).ShowDialog();
    }

    public void ShowError(StoreDeviceActivationCodeCreationStatus status)
    {
        // Each known failure gets its own text. Any status not listed falls to the generic message
        // asking the user to check the connection.
        var message = status switch
        {
            StoreDeviceActivationCodeCreationStatus.Unauthorized => "Сессия владельца завершена. Войдите в аккаунт снова.",
            StoreDeviceActivationCodeCreationStatus.Forbidden => "Нет доступа к подключению компьютера для этой торговой точки.",
            StoreDeviceActivationCodeCreationStatus.NoStoreLocationSelected => "Сначала выберите торговую точку.",
            StoreDeviceActivationCodeCreationStatus.StoreLocationChanged => ProductTerminology.Current(
                "Торговая точка изменилась. Запросите код для выбранного магазина.",
                "Точка изменилась. Запросите код для выбранной точки."),
            StoreDeviceActivationCodeCreationStatus.MalformedResponse => "Сервер вернул некорректный код подключения. Попробуйте ещё раз.",
            _ => "Не удалось получить код подключения. Проверьте соединение и попробуйте ещё раз.",
        };
        ClientMessageBox.Show(
            message,
            ProductTerminology.Current("Подключение компьютера магазина", "Подключение компьютера точки"),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
}
