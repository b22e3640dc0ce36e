/*
 * Lets a store owner list, add and revoke the devices connected to the selected store. Each
 * command sets IsBusy and captures the generation counter and the session object. After every
 * await it checks IsCurrent before touching the list or the message, so results from a superseded
 * session or store are dropped. Invalidate bumps the generation and clears state. This discards
 * in-flight results and also stops their finally blocks from clearing a busy flag that a newer
 * operation owns.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class OwnerDevicesViewModel : ObservableObject
{
    public const string RevokeWarning = "Перед отключением старого устройства убедитесь, что оно было подключено к интернету и завершило синхронизацию. Несинхронизированные локальные изменения могут остаться только на старом компьютере.";
    private readonly IOnlineSessionContext _session;
    private readonly IOwnerStoreDeviceProvisioningService _service;
    private readonly IStoreDeviceProvisioningDialogService _dialogs;
    /// <summary>
    /// Identifies the current operation scope; Invalidate and RefreshAsync increment it, and a
    /// captured value that no longer matches marks a result as stale.
    /// </summary>
    private long _generation;
    private bool _busy;
    private OwnerStoreDevice? _selected;
    private string _message = string.Empty;

    public ObservableCollection<OwnerStoreDevice> Devices { get; } = [];

    public OwnerDevicesViewModel(
        IOnlineSessionContext session,
        IOwnerStoreDeviceProvisioningService service,
        IStoreDeviceProvisioningDialogService dialogs)
    {
        _session = session;
        _service = service;
        _dialogs = dialogs;
        // Command availability mirrors the guards at the top of each handler; Revoke also needs an
        // active device to be selected.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => CanView && !IsBusy);
        ConnectCommand = new AsyncRelayCommand(ConnectAsync, () => CanMutate && !IsBusy);
        RevokeCommand = new AsyncRelayCommand(RevokeAsync, () => CanMutate && !IsBusy && SelectedDevice is { IsActive: true });
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ConnectCommand { get; }
    public AsyncRelayCommand RevokeCommand { get; }
    public string StoreName => _session.Session?.SelectedStoreLocation?.Name ?? "Точка не выбрана";
    public bool CanView
    {
        get
        {
            var session = _session.Session;
            // Viewing requires a user-account principal with the owner role and a selected store;
            // any other principal or role, or a null session, yields false.
            return session is { PrincipalType: RuntimePrincipalType.UserAccount, EmployeeRole: Domain.Enums.EmployeeRole.Owner, SelectedStoreLocation: not null };
        }
    }
    public bool CanMutate
    {
        get
        {
            if (!CanView)
            {
                return false;
            }

            var session = _session.Session;
            // Only an explicit false from the entitlement blocks changes. A missing entitlement or
            // a null flag leaves mutations allowed, provided viewing is allowed.
            return session is null || session.Entitlement?.OwnerMutationAllowed != false;
        }
    }
    public bool IsBusy
    {
        get => _busy;
        // Every command's CanExecute reads this flag, so command states are re-raised on each
        // assignment, even when the value did not change.
        private set
        {
            SetProperty(ref _busy, value);
            NotifyCommands();
        }
    }
    public string Message { get => _message; private set => SetProperty(ref _message, value); }
    public OwnerStoreDevice? SelectedDevice
    {
        get => _selected;
        set
        {
            SetProperty(ref _selected, value);
            // Revoke's availability depends on the selection, so it is re-evaluated on every
            // assignment.
            RevokeCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Called when the session or store context changes. The three computed properties are read
    /// from the session on each access, so bindings must be told to read them again.
    /// </summary>
    public void Invalidate()
    {
        _generation++;
        Devices.Clear();
        SelectedDevice = null;
        Message = string.Empty;
        IsBusy = false;
        OnPropertyChanged(nameof(StoreName));
        OnPropertyChanged(nameof(CanView));
        OnPropertyChanged(nameof(CanMutate));
    }

    public async Task RefreshAsync()
    {
        if (!CanView || IsBusy) return;
        // Refresh takes a new generation, so any earlier operation still awaiting will find itself
        // stale.
        var generation = ++_generation;
        var session = _session.Session;
        IsBusy = true;
        Message = "Загрузка устройств…";
        try
        {
            var result = await _service.ListForCurrentStoreAsync();
            // A stale response is discarded without touching the list; in that case the finally
            // block also leaves IsBusy alone.
            if (!IsCurrent(generation, session)) return;
            Devices.Clear();
            SelectedDevice = null;
            if (result.Status == StoreDeviceManagementStatus.Success && result.Devices is not null)
            {
                foreach (var d in result.Devices) Devices.Add(d);
                // An empty successful list still gets a message, so the view is not left blank.
                Message = Devices.Count == 0 ? "Подключённых устройств пока нет." : string.Empty;
            }
            else
            {
                Message = ErrorText(result.Status);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            if (IsCurrent(generation, session)) Message = ErrorText(StoreDeviceManagementStatus.ServerUnavailable);
        }
        finally
        {
            // If Invalidate ran in the meantime, it already reset IsBusy, and a newer operation
            // may have set it again. So only the owner of the current generation clears the flag.
            if (generation == _generation) IsBusy = false;
        }
    }

    private async Task ConnectAsync()
    {
        if (!CanMutate || IsBusy) return;
        // Unlike refresh, connecting does not start a new generation; it only checks that none
        // started while it was awaiting.
        var generation = _generation;
        var session = _session.Session;
        // Captured before the await, so the dialog shows the store name as it was when the code
        // was requested.
        var storeName = StoreName;
        IsBusy = true;
        try
        {
            var result = await _service.CreateForCurrentStoreAsync();
            if (!IsCurrent(generation, session)) return;
            if (result.Status == StoreDeviceActivationCodeCreationStatus.Success && result.ActivationCode is not null)
            {
                _dialogs.ShowCode(result.ActivationCode, storeName);
            }
            else
            {
                _dialogs.ShowError(result.Status);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            if (IsCurrent(generation, session)) Message = ErrorText(StoreDeviceManagementStatus.ServerUnavailable);
        }
        finally
        {
            if (generation == _generation) IsBusy = false;
        }
    }

    private async Task RevokeAsync()
    {
        // The selection must be active and still part of the current list before anything is sent.
        if (!CanMutate || IsBusy || SelectedDevice is not { IsActive: true } device || !Devices.Contains(device)) return;
        var generation = _generation;
        var session = _session.Session;
        IsBusy = true;
        var refresh = false;
        try
        {
            // The confirmation dialog runs while IsBusy is set. The context is checked again
            // afterwards, because the session may change while the dialog is open; returning here
            // still clears the busy flag in finally.
            if (!_dialogs.ConfirmRevoke(device.MaskedId, StoreName) || !IsCurrent(generation, session)) return;
            var result = await _service.RevokeForCurrentStoreAsync(device.StoreDeviceId);
            if (!IsCurrent(generation, session)) return;
            // Only a successful revoke triggers a reload; a failure keeps the current list and
            // shows the status text.
            refresh = result.Status == StoreDeviceManagementStatus.Success;
            if (!refresh) Message = ErrorText(result.Status);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            if (IsCurrent(generation, session)) Message = ErrorText(StoreDeviceManagementStatus.ServerUnavailable);
        }
        finally
        {
            if (generation == _generation) IsBusy = false;
        }
        // The reload runs after the finally block because RefreshAsync returns immediately while
        // IsBusy is true.
        if (refresh && IsCurrent(generation, session)) await RefreshAsync();
    }

    /// <summary>
    /// The session is compared by reference, so a new session object counts as a change even if it
    /// describes the same user and store.
    /// </summary>
    private bool IsCurrent(long generation, OnlineSession? session) => generation == _generation && ReferenceEquals(session, _session.Session) && CanView;
    private void NotifyCommands()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        ConnectCommand.RaiseCanExecuteChanged();
        RevokeCommand.RaiseCanExecuteChanged();
    }
    /// <summary>
    /// Statuses without their own text, ServerUnavailable included, fall back to the generic
    /// connection message.
    /// </summary>
    private static string ErrorText(StoreDeviceManagementStatus status) => status switch
    {
        StoreDeviceManagementStatus.Unauthorized => "Сессия владельца завершена. Войдите снова.",
        StoreDeviceManagementStatus.Forbidden => "Нет доступа к устройствам этой торговой точки.",
        StoreDeviceManagementStatus.StoreLocationChanged => "Торговая точка изменилась. Обновите список.",
        StoreDeviceManagementStatus.NotFound => "Устройство не найдено. Обновите список.",
        _ => "Не удалось обновить данные. Проверьте соединение и повторите действие."
    };
}
