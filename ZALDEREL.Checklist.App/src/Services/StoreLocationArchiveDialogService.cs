/*
 * Opens the owner's store location management window and provides the archive confirmation and
 * error dialogs that its view model calls back into. This instance is passed to
 * OwnerStoreLocationsViewModel for that purpose. A licence-limit status goes to the shared limit
 * dialog. Every other status gets its text from ErrorMessage in a warning box.
 */
using System.Windows;
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

public sealed class StoreLocationArchiveDialogService : IStoreLocationArchiveDialogService
{
    private readonly IOnlineSessionContext _session;
    private readonly IOwnerStoreLocationManagementService _service;
    private readonly IClientAuthenticationService _authenticationService;
    private readonly IStoreLimitDialogService _limitDialog;

    public StoreLocationArchiveDialogService(
        IOnlineSessionContext session,
        IOwnerStoreLocationManagementService service,
        IClientAuthenticationService authenticationService,
        IStoreLimitDialogService limitDialog)
    {
        _session = session;
        _service = service;
        _authenticationService = authenticationService;
        _limitDialog = limitDialog;
    }

    public void ShowManagement()
    {
        // Unlike the device management window, this window receives only the view model.
        var window = new OwnerStoreLocationsWindow(new OwnerStoreLocationsViewModel(_session, _service, _authenticationService, this));
        // The owner is set only when the main window is visible, because WPF refuses an owner that
        // has not been shown.
        if (System.Windows.Application.Current?.MainWindow is { IsVisible: true } owner)
            window.Owner = owner;
        window.ShowDialog();
    }

    public bool ConfirmArchive(string storeLocationName)
    {
        // The prompt says that devices and unused codes are revoked while the data is kept. No is
        // the default result, so only an explicit Yes returns true.
        return ClientMessageBox.Show(
                $"Архивировать торговую точку «{storeLocationName}»?\n\nОна исчезнет из активного списка. Все подключённые устройства и неиспользованные коды будут отозваны. Данные торговой точки не удаляются.",
                "Архивация торговой точки",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No)
            == MessageBoxResult.Yes;
    }

    public void ShowError(StoreLocationArchiveStatus status)
    {
        // This status opens the limit window, which can lead on to billing, instead of a plain
        // warning.
        if (status == StoreLocationArchiveStatus.LicenseLimitReached)
        {
            _limitDialog.Show();
            return;
        }

        ClientMessageBox.Show(ErrorMessage(status), "Торговые точки", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Unlisted statuses get the generic rejection text. That includes LicenseLimitReached when this
    /// method is called directly.
    /// </summary>
    public static string ErrorMessage(StoreLocationArchiveStatus status) => status switch
    {
        StoreLocationArchiveStatus.Unauthorized => "Сессия владельца завершена. Войдите в аккаунт снова.",
        StoreLocationArchiveStatus.Forbidden => "Нет доступа к этой торговой точке.",
        StoreLocationArchiveStatus.InvalidStoreLocation => "Выберите торговую точку.",
        StoreLocationArchiveStatus.MalformedResponse => "Сервер вернул некорректные данные.",
        StoreLocationArchiveStatus.NetworkError => "Не удалось связаться с сервером. Проверьте соединение и повторите действие.",
        StoreLocationArchiveStatus.ServerUnavailable => "Сервер временно недоступен. Повторите действие позже.",
        _ => "Сервер отклонил изменение архива. Обновите список торговых точек и повторите действие.",
    };
}
