/*
 * Shows whether the owner's organization PIN is configured and opens the dialog that changes it.
 * LoadAsync fetches metadata through an optional gateway, and SetState publishes the result. Each
 * load takes a new revision, and an answer is dropped if the revision has moved on or access was
 * lost by the time it arrives. Session and delegated-mode events call Invalidate, which acts only
 * when the organization, the user or the access flag actually changed.
 */
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class OwnerPinSettingsViewModel : ObservableObject
{
    private readonly IOrganizationOwnerPinGateway? _gateway;
    private readonly IOwnerPinDialogService _dialogService;
    private readonly IOnlineSessionContext _sessionContext;
    private readonly IOwnerDelegatedEmployeeModeContext _delegatedMode;
    /// <summary>
    /// Null means the state is unknown: not loaded yet, loading, failed or reset. The change
    /// command stays disabled until a load succeeds.
    /// </summary>
    private bool? _isConfigured;
    private int _revision;
    /// <summary>
    /// Snapshot of the scope the loaded state belongs to; Invalidate compares it by value.
    /// </summary>
    private (Guid? OrganizationId, Guid? OwnerUserId, bool AccessAllowed) _scope;
    private string _statusText = string.Empty;

    public OwnerPinSettingsViewModel(
        IOwnerPinDialogService dialogService,
        IOnlineSessionContext sessionContext,
        IOwnerDelegatedEmployeeModeContext delegatedMode,
        IOrganizationOwnerPinGateway? gateway = null)
    {
        _gateway = gateway;
        _dialogService = dialogService;
        _sessionContext = sessionContext;
        _delegatedMode = delegatedMode;
        // Taken after the collaborators are assigned, because CurrentScope reads them. The event
        // handlers are attached only after the command exists, because Invalidate raises its
        // CanExecuteChanged.
        _scope = CurrentScope;
        ChangePinCommand = new AsyncRelayCommand(ChangePinAsync, () => CanManageOwnerPin && _isConfigured is not null);
        _sessionContext.SessionChanged += (_, _) => Invalidate();
        _delegatedMode.ModeChanged += (_, _) => Invalidate();
    }

    /// <summary>
    /// Access is refused while delegated employee mode is active, and otherwise granted only to an
    /// owner user account that has both an organization id and an account id.
    /// </summary>
    public bool CanManageOwnerPin => !_delegatedMode.IsActive && _sessionContext.Session is
    {
        PrincipalType: RuntimePrincipalType.UserAccount,
        EmployeeRole: EmployeeRole.Owner,
        OrganizationId: not null,
        UserAccountId: not null
    };

    public AsyncRelayCommand ChangePinCommand { get; }

    public string StatusText => _statusText;

    /// <summary>
    /// For the "mirinor" profile the label is always "Изменить PIN", whatever the configured state.
    /// </summary>
    public string ActionText => ProductProfiles.Current.Id == "mirinor"
        ? "Изменить PIN"
        : _isConfigured == true ? "Изменить PIN" : "Задать PIN";

    public async Task LoadAsync()
    {
        var revision = ++_revision;
        // The state is reset before the access check, so losing access still clears a previously
        // shown status.
        SetState(null, CanManageOwnerPin ? "Проверяем состояние PIN…" : string.Empty);
        if (!CanManageOwnerPin)
        {
            return;
        }

        try
        {
            // Without a gateway, the load ends as Unavailable and shows the failure text.
            var result = _gateway is null
                ? new OrganizationOwnerPinGatewayResult(
                    OrganizationOwnerPinGatewayStatus.Unavailable,
                    null,
                    null)
                : await _gateway.GetMetadataAsync();
            if (revision != _revision || !CanManageOwnerPin)
            {
                return;
            }

            if (result.Status == OrganizationOwnerPinGatewayStatus.Success && result.Metadata is not null)
            {
                SetState(
                    result.Metadata.IsConfigured,
                    result.Metadata.IsConfigured ? "PIN настроен" : "PIN не настроен");
                return;
            }

            SetState(null, "Не удалось получить состояние PIN. Откройте настройки повторно.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (revision == _revision && CanManageOwnerPin)
            {
                SetState(null, "Не удалось получить состояние PIN. Откройте настройки повторно.");
            }
        }
    }

    internal async Task ChangePinAsync()
    {
        if (!CanManageOwnerPin || _isConfigured is null)
        {
            return;
        }

        var revision = _revision;
        // The reload runs only when the dialog reports success and no scope change happened while
        // it was open.
        if (await _dialogService.ChangePinAsync() && revision == _revision && CanManageOwnerPin)
        {
            await LoadAsync();
        }
    }

    private void Invalidate()
    {
        var current = CurrentScope;
        // Both events can fire without anything relevant changing; an unchanged tuple keeps the
        // loaded state.
        if (current == _scope)
        {
            return;
        }

        _scope = current;
        // Bumping the revision makes any in-flight load discard its result.
        _revision++;
        SetState(null, string.Empty);
        OnPropertyChanged(nameof(CanManageOwnerPin));
    }

    private (Guid? OrganizationId, Guid? OwnerUserId, bool AccessAllowed) CurrentScope =>
        (_sessionContext.Session?.OrganizationId,
            _sessionContext.Session?.UserAccountId,
            CanManageOwnerPin);

    private void SetState(bool? configured, string status)
    {
        _isConfigured = configured;
        _statusText = status;
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(ActionText));
        ChangePinCommand.RaiseCanExecuteChanged();
    }
}
