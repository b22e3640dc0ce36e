/*
 * Manages an owner's store locations: the active ones come from the current online session, and
 * the archived ones are loaded from the management service. A store can be archived after a
 * confirmation dialog, or restored from the archive. Each archive or restore call is followed by
 * an authentication refresh and then by reloading both lists. The shared IsBusy flag, together
 * with the session's role and entitlement, decides which commands are enabled.
 */
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class OwnerStoreLocationsViewModel : ObservableObject
{
    private readonly IOnlineSessionContext _session;
    private readonly IOwnerStoreLocationManagementService _service;
    private readonly IClientAuthenticationService _authenticationService;
    private readonly IStoreLocationArchiveDialogService _dialogs;
    private OnlineStoreLocation? _selectedActive;
    private ArchivedStoreLocation? _selectedArchived;
    private bool _isBusy;
    private string _message = string.Empty;

    public ObservableCollection<OnlineStoreLocation> ActiveStores { get; } = [];
    public ObservableCollection<ArchivedStoreLocation> ArchivedStores { get; } = [];

    public OwnerStoreLocationsViewModel(
        IOnlineSessionContext session,
        IOwnerStoreLocationManagementService service,
        IClientAuthenticationService authenticationService,
        IStoreLocationArchiveDialogService dialogs)
    {
        _session = session;
        _service = service;
        _authenticationService = authenticationService;
        _dialogs = dialogs;
        // Each predicate repeats the guard that its target method checks again, so a stale
        // CanExecute state cannot start a second operation.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => CanView && !IsBusy);
        ArchiveCommand = new AsyncRelayCommand(ArchiveAsync, () => CanMutate && !IsBusy && SelectedActiveStore is not null);
        RestoreCommand = new AsyncRelayCommand(RestoreAsync, () => CanMutate && !IsBusy && SelectedArchivedStore is not null);
        ReloadActiveStores();
    }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ArchiveCommand { get; }
    public AsyncRelayCommand RestoreCommand { get; }
    /// <summary>
    /// A missing session fails the pattern, so without a session nothing is viewable or mutable.
    /// </summary>
    public bool CanView => _session.Session is { PrincipalType: RuntimePrincipalType.UserAccount, EmployeeRole: EmployeeRole.Owner };
    public bool CanMutate
    {
        get
        {
            if (!CanView)
            {
                return false;
            }
            OnlineSession? session = _session.Session;
            // Mutation is refused only when the entitlement explicitly says false; a null
            // Entitlement or a null flag gives null != false, which allows it.
            return session is null || session.Entitlement?.OwnerMutationAllowed != false;
        }
    }

    public OnlineStoreLocation? SelectedActiveStore
    {
        get => _selectedActive;
        set
        {
            if (SetProperty(ref _selectedActive, value))
            {
                ArchiveCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public ArchivedStoreLocation? SelectedArchivedStore
    {
        get => _selectedArchived;
        set
        {
            if (SetProperty(ref _selectedArchived, value))
            {
                RestoreCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Raising all three commands here disables them for the whole length of any operation
            // and re-enables them afterwards.
            if (SetProperty(ref _isBusy, value))
            {
                NotifyCommands();
            }
        }
    }

    public string Message { get => _message; private set => SetProperty(ref _message, value); }

    /// <summary>
    /// Only the archived list is fetched here; the active list is rebuilt only by the constructor
    /// and after a successful archive or restore. The finally block clears IsBusy even if the
    /// service throws.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (!CanView || IsBusy)
        {
            return;
        }
        IsBusy = true;
        try
        {
            await LoadArchivedAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ArchiveAsync()
    {
        OnlineStoreLocation? selected = SelectedActiveStore;
        // The confirmation dialog is evaluated last, so it appears only when every other guard
        // passes; declining it leaves all state unchanged.
        if (!CanMutate || IsBusy || selected is null || !_dialogs.ConfirmArchive(selected.Name))
        {
            return;
        }
        await ChangeArchiveStateAsync(selected.Id, archive: true);
    }

    private async Task RestoreAsync()
    {
        ArchivedStoreLocation? selected = SelectedArchivedStore;
        // Unlike archiving, restoring asks for no confirmation.
        if (!CanMutate || IsBusy || selected is null)
        {
            return;
        }
        await ChangeArchiveStateAsync(selected.Id, archive: false);
    }

    private async Task ChangeArchiveStateAsync(Guid storeLocationId, bool archive)
    {
        IsBusy = true;
        try
        {
            StoreLocationArchiveStatus status = archive
                ? await _service.ArchiveAsync(storeLocationId)
                : await _service.RestoreAsync(storeLocationId);
            // On a failed status, only the error dialog is shown; both lists and selections keep
            // their previous contents.
            if (status != StoreLocationArchiveStatus.Success)
            {
                _dialogs.ShowError(status);
                return;
            }
            // The archive change has already succeeded at this point, but if re-authentication
            // fails the lists are not reloaded and an Unauthorized error is shown instead.
            if (!(await _authenticationService.RefreshAsync()).IsAuthenticated)
            {
                _dialogs.ShowError(StoreLocationArchiveStatus.Unauthorized);
                return;
            }
            // The active list is read from the session rather than from the service, so it is
            // rebuilt only after the refresh call has completed.
            ReloadActiveStores();
            await LoadArchivedAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadArchivedAsync()
    {
        ArchivedStoreLocationListResult result = await _service.ListArchivedAsync();
        // Any failure, or a null list, keeps the previous archived items on screen and only
        // updates the message and shows the error.
        if (result.Status != StoreLocationArchiveStatus.Success || result.StoreLocations is null)
        {
            Message = "Не удалось загрузить архивные торговые точки.";
            _dialogs.ShowError(result.Status);
            return;
        }
        ArchivedStores.Clear();
        // Clearing the selection prevents Restore from targeting an item that is no longer in the
        // list, and it re-evaluates RestoreCommand.
        SelectedArchivedStore = null;
        foreach (ArchivedStoreLocation storeLocation in result.StoreLocations)
        {
            ArchivedStores.Add(storeLocation);
        }
        Message = ArchivedStores.Count == 0 ? "Архивных торговых точек пока нет." : string.Empty;
    }

    private void ReloadActiveStores()
    {
        ActiveStores.Clear();
        SelectedActiveStore = null;
        // With no session, or a session without store locations, the active list stays empty.
        foreach (OnlineStoreLocation storeLocation in _session.Session?.StoreLocations
                     ?? Array.Empty<OnlineStoreLocation>())
        {
            ActiveStores.Add(storeLocation);
        }
    }

    private void NotifyCommands()
    {
        RefreshCommand.RaiseCanExecuteChanged();
        ArchiveCommand.RaiseCanExecuteChanged();
        RestoreCommand.RaiseCanExecuteChanged();
    }
}
