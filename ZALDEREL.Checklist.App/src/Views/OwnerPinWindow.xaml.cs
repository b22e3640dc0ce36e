/*
 * Code-behind for a modal PIN dialog that creates, changes or checks the owner PIN through
 * IOwnerPinService, in the mode chosen at construction. The constructor sets which field group and
 * button text are shown. On load, the dialog focuses the first field and asks the service for
 * lockout state. Confirm sends the mode's password boxes to the service, clears every box, and
 * then either closes with DialogResult true or shows the error. When a result carries RetryAfter,
 * a one-second timer keeps polling GetStateAsync until the lockout ends, then re-enables the
 * button. Input handlers admit only ASCII digits and move focus forward when a box is full.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Views;

public partial class OwnerPinWindow : Window
{
    private readonly IOwnerPinService _ownerPinService;
    private readonly IServicePinResetService _servicePinResetService;
    private readonly OwnerPinDialogMode _mode;
    private readonly System.Windows.Threading.DispatcherTimer _lockoutTimer;
    /// <summary>
    /// Set while GetStateAsync is awaited, so a timer tick that fires during a slow call does not
    /// start a second overlapping refresh.
    /// </summary>
    private bool _isRefreshingLockout;

    public OwnerPinWindow(
        IOwnerPinService ownerPinService,
        IServicePinResetService servicePinResetService,
        OwnerPinDialogMode mode,
        bool canRecoverPin)
    {
        _ownerPinService = ownerPinService;
        _servicePinResetService = servicePinResetService;
        _mode = mode;
        InitializeComponent();
        // The recovery button is shown only when the caller says recovery is possible; otherwise
        // it takes no layout space.
        ForgotPinButton.Visibility = canRecoverPin ? Visibility.Visible : Visibility.Collapsed;
        _lockoutTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _lockoutTimer.Tick += LockoutTimer_Tick;
        ConfigureMode();
        Loaded += OwnerPinWindow_Loaded;
        // Stops the timer when the window closes, so ticks stop calling the service for a closed
        // dialog.
        Closed += (_, _) => _lockoutTimer.Stop();
        // PreviewTextInput does not see pasted text, so each PIN box also gets a paste filter that
        // rejects non-digit clipboard content.
        DataObject.AddPastingHandler(UnlockPinBox, PinBox_Pasting);
        DataObject.AddPastingHandler(NewPinBox, PinBox_Pasting);
        DataObject.AddPastingHandler(ConfirmPinBox, PinBox_Pasting);
        DataObject.AddPastingHandler(CurrentPinBox, PinBox_Pasting);
        DataObject.AddPastingHandler(ChangedPinBox, PinBox_Pasting);
        DataObject.AddPastingHandler(ChangedPinConfirmationBox, PinBox_Pasting);
    }

    private void ConfigureMode()
    {
        // Both organization modes reuse the Create field group (NewPinBox and ConfirmPinBox).
        // Unlock keeps the button's XAML content and width.
        switch (_mode)
        {
            case OwnerPinDialogMode.Create:
                DialogTitleText.Text = "Создание PIN владельца";
                DialogSubtitleText.Text = ProductTerminology.Current(
                    "Создайте PIN для этого компьютера магазина. ",
                    "Создайте PIN для компьютера этой точки. ") +
                    "Его можно задать на месте или при удалённом подключении владельца.";
                CreateFields.Visibility = Visibility.Visible;
                ConfirmButton.Content = "СОЗДАТЬ PIN";
                ConfirmButton.Width = 150;
                break;
            case OwnerPinDialogMode.OrganizationCreate:
            case OwnerPinDialogMode.OrganizationChange:
                DialogTitleText.Text = _mode == OwnerPinDialogMode.OrganizationCreate
                    ? "Установить PIN организации"
                    : "Изменить PIN организации";
                DialogSubtitleText.Text = "Этот PIN используется для входа в режим владельца на компьютерах всех торговых точек вашей организации.";
                CreateFields.Visibility = Visibility.Visible;
                ConfirmButton.Content = _mode == OwnerPinDialogMode.OrganizationCreate
                    ? "УСТАНОВИТЬ PIN"
                    : "ИЗМЕНИТЬ PIN";
                ConfirmButton.Width = 160;
                break;
            case OwnerPinDialogMode.Unlock:
                DialogTitleText.Text = "Введите PIN владельца";
                DialogSubtitleText.Text = "Доступ к управлению задачами защищён";
                UnlockFields.Visibility = Visibility.Visible;
                break;
            case OwnerPinDialogMode.Change:
                DialogTitleText.Text = "Изменение PIN владельца";
                DialogSubtitleText.Text = "После сохранения старый PIN перестанет действовать";
                UnlockFields.Visibility = Visibility.Collapsed;
                ChangeFields.Visibility = Visibility.Visible;
                ConfirmButton.Content = "ИЗМЕНИТЬ PIN";
                ConfirmButton.Width = 150;
                break;
        }
    }

    private async void OwnerPinWindow_Loaded(object sender, RoutedEventArgs e)
    {
        FocusFirstField();
        await RefreshLockoutAsync();
    }

    private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmButton.IsEnabled)
        {
            return;
        }

        // The button stays disabled for the whole await, so a second submission cannot start while
        // the service call runs.
        ConfirmButton.IsEnabled = false;
        ValidationText.Text = string.Empty;

        try
        {
            // OrganizationChange calls ChangePinAsync with an empty current PIN and takes the new
            // PIN from the Create fields. An unknown mode yields a failure result without calling
            // the service.
            var result = _mode switch
            {
                OwnerPinDialogMode.Create => await _ownerPinService.CreatePinAsync(
                    NewPinBox.Password,
                    ConfirmPinBox.Password),
                OwnerPinDialogMode.Unlock => await _ownerPinService.UnlockAsync(UnlockPinBox.Password),
                OwnerPinDialogMode.Change => await _ownerPinService.ChangePinAsync(
                    CurrentPinBox.Password,
                    ChangedPinBox.Password,
                    ChangedPinConfirmationBox.Password),
                OwnerPinDialogMode.OrganizationCreate => await _ownerPinService.CreatePinAsync(
                    NewPinBox.Password,
                    ConfirmPinBox.Password),
                OwnerPinDialogMode.OrganizationChange => await _ownerPinService.ChangePinAsync(
                    string.Empty,
                    NewPinBox.Password,
                    ConfirmPinBox.Password),
                _ => OwnerPinResult.Failure("Не удалось проверить PIN.")
            };

            // Boxes are cleared on both success and failure, so an entered PIN never stays in the
            // dialog.
            ClearPinFields();

            if (result.Succeeded)
            {
                DialogResult = true;
                Close();
                return;
            }

            ValidationText.Text = result.ErrorMessage;
            // During a lockout the button stays disabled. The next tick's RefreshLockoutAsync
            // re-enables it once GetStateAsync reports no RetryAfter.
            if (result.RetryAfter.HasValue)
            {
                _lockoutTimer.Start();
            }
            else
            {
                ConfirmButton.IsEnabled = true;
            }
            FocusFirstField();
        }
        catch (Exception)
        {
            ClearPinFields();
            ValidationText.Text = "Не удалось проверить PIN.";
            ConfirmButton.IsEnabled = true;
            FocusFirstField();
        }
    }

    private async void LockoutTimer_Tick(object? sender, EventArgs e)
    {
        await RefreshLockoutAsync();
    }

    private async Task RefreshLockoutAsync()
    {
        // Create mode never queries lockout state. All other modes, including OrganizationCreate,
        // do.
        if (_isRefreshingLockout || _mode == OwnerPinDialogMode.Create)
        {
            return;
        }

        _isRefreshingLockout = true;
        try
        {
            var state = await _ownerPinService.GetStateAsync();
            if (state.RetryAfter.HasValue)
            {
                // Rounds up to whole seconds, with a minimum of 1. For example, 2.3 s shows 3 and
                // 0.2 s shows 1. A zero or negative span also shows 1.
                var seconds = Math.Max(
                    1,
                    (int)Math.Ceiling(state.RetryAfter.Value.TotalSeconds));
                ValidationText.Text =
                    $"Слишком много неверных попыток. Повторите через {seconds} секунд.";
                ConfirmButton.IsEnabled = false;
                _lockoutTimer.Start();
                return;
            }

            _lockoutTimer.Stop();
            ConfirmButton.IsEnabled = true;
            // Only the lockout message is cleared here. Other error text from a failed attempt
            // stays visible.
            if (ValidationText.Text.StartsWith("Слишком много", StringComparison.Ordinal))
            {
                ValidationText.Text = string.Empty;
            }
        }
        finally
        {
            // Resets the guard even if GetStateAsync throws, so later ticks can refresh again.
            _isRefreshingLockout = false;
        }
    }

    private void FocusFirstField()
    {
        var field = _mode switch
        {
            OwnerPinDialogMode.Create => NewPinBox,
            OwnerPinDialogMode.OrganizationCreate => NewPinBox,
            OwnerPinDialogMode.OrganizationChange => NewPinBox,
            OwnerPinDialogMode.Unlock => UnlockPinBox,
            OwnerPinDialogMode.Change => CurrentPinBox,
            _ => UnlockPinBox
        };
        // Calls both Focus and Keyboard.Focus so the box gets logical focus and keyboard focus.
        field.Focus();
        Keyboard.Focus(field);
    }

    private void ClearPinFields()
    {
        UnlockPinBox.Clear();
        NewPinBox.Clear();
        ConfirmPinBox.Clear();
        CurrentPinBox.Clear();
        ChangedPinBox.Clear();
        ChangedPinConfirmationBox.Clear();
    }

    private void ForgotPinButton_Click(object sender, RoutedEventArgs e)
    {
        var recoveryWindow = new OwnerPinRecoveryWindow(_servicePinResetService)
        {
            Owner = this
        };

        if (recoveryWindow.ShowDialog() == true)
        {
            DialogResult = true;
            Close();
        }
    }

    private void PinBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // The whole input is rejected if any character is not 0–9, including non-ASCII digits.
        e.Handled = e.Text.Any(character => !char.IsAsciiDigit(character));
    }

    private void PinBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Tab is handled by hand: focus moves to the next element, or the previous one with Shift,
        // and the default Tab handling is suppressed.
        if (e.Key != Key.Tab || sender is not UIElement element)
        {
            return;
        }

        var direction = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
            ? FocusNavigationDirection.Previous
            : FocusNavigationDirection.Next;
        element.MoveFocus(new TraversalRequest(direction));
        e.Handled = true;
    }

    private void PinBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Acts only when the box holds exactly MaxLength characters, meaning the PIN has just been
        // completed.
        if (sender is not System.Windows.Controls.PasswordBox passwordBox || passwordBox.Password.Length != passwordBox.MaxLength)
        {
            return;
        }

        // The forward chain is NewPinBox→ConfirmPinBox (Create mode only, not the organization
        // modes) and CurrentPinBox→ChangedPinBox→ChangedPinConfirmationBox. Final boxes and
        // UnlockPinBox have no successor.
        System.Windows.Controls.PasswordBox? nextField = passwordBox == NewPinBox && _mode == OwnerPinDialogMode.Create
            ? ConfirmPinBox
            : passwordBox == CurrentPinBox ? ChangedPinBox
            : passwordBox ==
                ChangedPinBox
                ? ChangedPinConfirmationBox
                : null;

        if (nextField is not null)
        {
            // The focus change is queued at Input priority, so it runs after the current
            // PasswordChanged handling completes.
            _ = Dispatcher.BeginInvoke(() =>
            {
                nextField.Focus();
                Keyboard.Focus(nextField);
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }

    private void OwnerPinWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape cancels in every mode, and the dialog returns false.
        DialogResult = false;
        Close();
        e.Handled = true;
    }

    private static void PinBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        // The paste is cancelled when the clipboard has no Unicode text or any character is not an
        // ASCII digit. An all-digit paste proceeds.
        if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText) ||
            e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string text ||
            text.Any(character => !char.IsAsciiDigit(character)))
        {
            e.CancelCommand();
        }
    }
}
