/*
 * Supplies the dialogs for adding a store location. It runs the limit pre-check before asking for
 * a name, reports creation errors, and shows a notice when a location was created but its data
 * could not be loaded yet. A licence-limit error is routed to the shared limit dialog.
 */
using System.Windows;
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

public sealed class StoreLocationCreationDialogService : IStoreLocationCreationDialogService
{
    private readonly IStoreLimitDialogService _limitDialog;

    public StoreLocationCreationDialogService(IStoreLimitDialogService limitDialog)
    {
        _limitDialog = limitDialog;
    }

    public void ShowCreatedRefreshPending()
    {
        // Shown after a partial failure. The text promises that pressing add again continues
        // without creating a second location, which relies on the workflow keeping the location it
        // created.
        ClientMessageBox.Show(
            "Торговая точка создана. Загрузить её данные пока не удалось. Нажмите «Добавить точку» ещё раз для продолжения: повторная точка не будет создана. После перезапуска выберите созданную точку из списка.",
            "Торговая точка создана",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    public async Task<string?> RequestNameAsync()
    {
        // When the limit window was shown, null is returned just as for a cancelled name prompt,
        // so the caller stops without creating anything.
        if (await _limitDialog.CheckBeforeCreateAsync())
            return null;

        var window = new StoreLocationCreationWindow();
        // A cancelled or closed name window yields null.
        return window.ShowDialog() == true ? window.StoreLocationName : null;
    }

    public void ShowError(StoreLocationCreationStatus status)
    {
        // LicenseLimitReached goes to the limit dialog instead of a message box.
        if (status == StoreLocationCreationStatus.LicenseLimitReached)
        {
            _limitDialog.Show();
            return;
        }

        ClientMessageBox.Show(ErrorMessage(status), "Добавление торговой точки", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Unlisted statuses, including LicenseLimitReached when this method is called directly, fall
    /// to the generic rejection text.
    /// </summary>
    public static string ErrorMessage(StoreLocationCreationStatus status) => status switch
    {
        StoreLocationCreationStatus.InvalidName => "Введите название торговой точки длиной до 200 символов.",
        StoreLocationCreationStatus.DuplicateName => "Торговая точка с таким названием уже существует.",
        StoreLocationCreationStatus.Unauthorized => "Сессия владельца завершена. Войдите в аккаунт снова.",
        StoreLocationCreationStatus.Forbidden => "У текущего аккаунта нет права создавать торговые точки.",
        StoreLocationCreationStatus.MalformedResponse => "Сервер вернул некорректные данные новой торговой точки.",
        StoreLocationCreationStatus.NetworkError => "Не удалось связаться с сервером. Проверьте соединение и повторите действие.",
        StoreLocationCreationStatus.ServerUnavailable => "Сервер временно недоступен. Повторите действие позже.",
        _ => "Сервер отклонил создание торговой точки. Проверьте данные и обновите список точек.",
    };
}
