/*
 * Shows the active daily rules in two columns and, for sessions that RuleReadConfirmationAccess
 * allows, tracks and records whether the rules were read on the current work date. Owners, as
 * decided by HasOwnerAccess, get an edit action that opens the rules editor dialog and reloads the
 * list when the dialog reports a save. Most display flags are computed each time from the session
 * context, the PIN service and the optional delegated mode, so LoadAsync raises change
 * notifications for all of them before loading rules and then the read state. LoadAsync has to run
 * before ConfirmAsync, because ConfirmAsync uses the work date that LoadAsync stores.
 */
using System.Windows.Input;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class RulesViewModel : ObservableObject
{
    private readonly IDailyRulesService _service;
    private readonly IOwnerPinService _ownerPinService;
    private readonly IDailyRulesEditorDialogService _editorDialogService;
    private readonly IOnlineSessionContext _onlineSessionContext;
    private readonly IOwnerDelegatedEmployeeModeContext? _delegatedMode;
    private readonly AsyncRelayCommand _confirmRulesCommand;
    private DateOnly _workDate;
    private bool _isReadToday;

    public RulesViewModel(
        IDailyRulesService service,
        IOwnerPinService ownerPinService,
        IDailyRulesEditorDialogService editorDialogService,
        IOnlineSessionContext onlineSessionContext,
        IOwnerDelegatedEmployeeModeContext? delegatedMode = null)
    {
        _service = service;
        _ownerPinService = ownerPinService;
        _editorDialogService = editorDialogService;
        _onlineSessionContext = onlineSessionContext;
        _delegatedMode = delegatedMode;
        // The confirm button is enabled through CanConfirmRules, so every change that affects it
        // must call RaiseCanExecuteChanged.
        _confirmRulesCommand = new AsyncRelayCommand(ConfirmAsync, () => CanConfirmRules);
        ConfirmRulesCommand = _confirmRulesCommand;
        EditRulesCommand = new AsyncRelayCommand(EditRulesAsync, null);
    }

    public IReadOnlyList<DailyRuleItemViewModel> LeftColumnRules { get; private set; } = [];
    public IReadOnlyList<DailyRuleItemViewModel> RightColumnRules { get; private set; } = [];

    public ICommand ConfirmRulesCommand { get; }
    public ICommand EditRulesCommand { get; }
    public bool IsOwnerView => HasOwnerAccess;
    /// <summary>
    /// Recomputed on each read, so it follows the session and delegated mode as they are when the
    /// getter runs.
    /// </summary>
    public bool ShowEmployeeConfirmation => RuleReadConfirmationAccess.IsAllowed(_ownerPinService, _onlineSessionContext, _delegatedMode?.IsActive == true);
    public bool ShowRuleManagementAction => IsOwnerView;
    public bool ShowOwnerRuleManagementAction => IsOwnerView;
    public string PageTitle => IsOwnerView ? "Правила" : ProductTerminology.Current("Ежедневные правила магазина", "Ежедневные правила");
    public string PageSubtitle => IsOwnerView
        ? ProductTerminology.Current("Управление правилами выбранного магазина", "Управление правилами выбранной точки")
        : "Прочитайте правила перед началом рабочего дня";

    public bool IsReadToday
    {
        get => _isReadToday;
        private set
        {
            // SetProperty returns false when the value is unchanged, and the dependent
            // notifications are skipped.
            if (!SetProperty(ref _isReadToday, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanConfirmRules));
            OnPropertyChanged(nameof(StatusText));
            _confirmRulesCommand.RaiseCanExecuteChanged();
        }
    }

    public bool CanConfirmRules => ShowEmployeeConfirmation && !IsReadToday;

    public string StatusText => IsReadToday ? "Правила прочитаны сегодня ✓" : "После ознакомления подтвердите прочтение правил";

    public async Task LoadAsync(DateOnly workDate)
    {
        _workDate = workDate;
        // These properties hold no stored values, so these notifications make bindings read them
        // again against the current session.
        OnPropertyChanged(nameof(IsOwnerView));
        OnPropertyChanged(nameof(ShowEmployeeConfirmation));
        OnPropertyChanged(nameof(ShowRuleManagementAction));
        OnPropertyChanged(nameof(ShowOwnerRuleManagementAction));
        OnPropertyChanged(nameof(PageTitle));
        OnPropertyChanged(nameof(PageSubtitle));
        OnPropertyChanged(nameof(CanConfirmRules));
        _confirmRulesCommand.RaiseCanExecuteChanged();
        await LoadRulesAsync();
        // The && skips IsReadAsync when confirmation is not shown, which leaves IsReadToday false
        // for owners and other sessions without confirmation.
        IsReadToday = ShowEmployeeConfirmation && await _service.IsReadAsync(workDate);
    }

    public async Task ConfirmAsync()
    {
        // ConfirmAsync is public, so it repeats the command's can-execute test instead of relying
        // on the button state.
        if (!ShowEmployeeConfirmation || IsReadToday)
        {
            return;
        }

        await _service.MarkAsReadAsync(_workDate);
        // The read state is read back from the service rather than set to true, so the view shows
        // what the service reports for that date.
        IsReadToday = await _service.IsReadAsync(_workDate);
    }

    private async Task LoadRulesAsync()
    {
        // Numbers are 1-based in the order the service returns the rules and alternate between
        // columns: five rules place 1, 3 and 5 on the left and 2 and 4 on the right.
        var all = (await _service.GetActiveRulesAsync()).Select((rule, index) => new DailyRuleItemViewModel(rule.Id, index + 1, rule.Title, rule.Body)).ToList();
        LeftColumnRules = all.Where((_, index) => index % 2 == 0).ToList();
        RightColumnRules = all.Where((_, index) => index % 2 != 0).ToList();
        OnPropertyChanged(nameof(LeftColumnRules));
        OnPropertyChanged(nameof(RightColumnRules));
    }

    internal async Task EditRulesAsync()
    {
        // EditRulesCommand has no can-execute check, so access is tested here.
        if (!HasOwnerAccess)
        {
            return;
        }

        // Rules are reloaded only when the dialog returns true; the read state is not fetched
        // again.
        if (await _editorDialogService.ShowAsync())
        {
            await LoadRulesAsync();
        }
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||. This means a signed-in owner outside delegated mode
    /// qualifies, and so does a local PIN session (a store device, or no session at all) passing
    /// AdministrativeAccess whatever the delegated mode.
    /// </summary>
    private bool HasOwnerAccess => _delegatedMode?.IsActive != true
        && _onlineSessionContext.Session is { PrincipalType: Application.Models.RuntimePrincipalType.UserAccount, EmployeeRole: Domain.Enums.EmployeeRole.Owner }
        || (_onlineSessionContext.Session?.PrincipalType != Application.Models.RuntimePrincipalType.UserAccount
            && AdministrativeAccess.IsAllowed(_ownerPinService, _onlineSessionContext));
}
