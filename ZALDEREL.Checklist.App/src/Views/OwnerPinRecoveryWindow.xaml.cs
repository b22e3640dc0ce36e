/*
 * Recovers the owner PIN in two stages. First a service PIN is sent for authorization; on success
 * the form switches to new-PIN entry, and the second submit saves the new PIN with its
 * confirmation, closing with DialogResult true if that succeeds. A one-second timer polls the
 * service state while a retry delay is reported, keeping the confirm button disabled until the
 * delay ends. Typed and pasted text is limited to ASCII digits.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZALDEREL.Checklist.Application.Services;

namespace ZALDEREL.Checklist.App.Views;

public partial class OwnerPinRecoveryWindow : Window
{
    private readonly IServicePinResetService _service;
    /// <summary>
    /// Started whenever a result or state carries RetryAfter; stopped once the state reports none,
    /// or once the reset is authorized.
    /// </summary>
    private readonly DispatcherTimer _lockoutTimer;
    /// <summary>
    /// Turns true only once, and then selects the second stage in ConfirmButton_Click, the focus
    /// target, and a no-op RefreshLockoutAsync.
    /// </summary>
    private bool _isResetAuthorized;
    /// <summary>
    /// Guards against a tick starting a second state query while GetStateAsync is still awaited.
    /// </summary>
    private bool _isRefreshingLockout;

    public OwnerPinRecoveryWindow(IServicePinResetService service)
    {
        _service = service;
        InitializeComponent();
        _lockoutTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _lockoutTimer.Tick += LockoutTimer_Tick;
        Loaded += Window_Loaded;
        Closed += (_, _) => _lockoutTimer.Stop();
        DataObject.AddPastingHandler(ServicePinBox, PinBox_Pasting);
        DataObject.AddPastingHandler(NewPinBox, PinBox_Pasting);
        DataObject.AddPastingHandler(ConfirmPinBox, PinBox_Pasting);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ServicePinBox.Focus();
        Keyboard.Focus(ServicePinBox);
        // Checks at once for a lockout left from earlier attempts, so the button is disabled
        // before any attempt is made.
        await RefreshLockoutAsync();
    }

    private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmButton.IsEnabled)
        {
            return;
        }

        // Stays disabled across the await; it is re-enabled only after a failure without
        // RetryAfter, in the catch block, or by RefreshLockoutAsync when the lockout ends.
        ConfirmButton.IsEnabled = false;
        ValidationText.Text = string.Empty;
        try
        {
            if (!_isResetAuthorized)
            {
                var authorization = await _service.AuthorizeResetAsync(ServicePinBox.Password);
                // Cleared whatever the outcome, so a rejected service PIN must be typed again.
                ServicePinBox.Clear();
                if (authorization.Succeeded)
                {
                    ShowNewPinStage();
                    return;
                }
                ValidationText.Text = authorization.ErrorMessage;
                if (authorization.RetryAfter.HasValue)
                {
                    // The button stays disabled here; the next tick's RefreshLockoutAsync replaces
                    // the error with the countdown and re-enables the button once the delay is
                    // over.
                    _lockoutTimer.Start();
                }
                else
                {
                    ConfirmButton.IsEnabled = true;
                }
                FocusCurrentField();
                return;
            }

            var result = await _service.ResetOwnerPinAsync(NewPinBox.Password, ConfirmPinBox.Password);
            NewPinBox.Clear();
            ConfirmPinBox.Clear();
            if (result.Succeeded)
            {
                DialogResult = true;
                Close();
                return;
            }

            ValidationText.Text = result.ErrorMessage;
            if (result.RetryAfter.HasValue)
            {
                _lockoutTimer.Start();
            }
            else
            {
                ConfirmButton.IsEnabled = true;
            }
            FocusCurrentField();
        }
        catch (Exception)
        {
            // Any exception clears all three PIN boxes and re-enables the button without starting
            // the lockout timer.
            ServicePinBox.Clear();
            NewPinBox.Clear();
            ConfirmPinBox.Clear();
            ValidationText.Text = "Не удалось восстановить доступ.";
            ConfirmButton.IsEnabled = true;
            FocusCurrentField();
        }
    }

    private void ShowNewPinStage()
    {
        _isResetAuthorized = true;
        _lockoutTimer.Stop();
        ServicePinFields.Visibility = Visibility.Collapsed;
        NewOwnerPinFields.Visibility = Visibility.Visible;
        DialogTitleText.Text = "Создание нового PIN владельца";
        DialogSubtitleText.Text = "После сохранения старый PIN перестанет действовать";
        ConfirmButton.Content = "СОХРАНИТЬ PIN";
        ConfirmButton.IsEnabled = true;
        FocusCurrentField();
    }

    private async void LockoutTimer_Tick(object? sender, EventArgs e)
    {
        await RefreshLockoutAsync();
    }

    private async Task RefreshLockoutAsync()
    {
        if (_isRefreshingLockout || _isResetAuthorized)
        {
            return;
        }

        _isRefreshingLockout = true;
        try
        {
            var state = await _service.GetStateAsync();
            if (state.RetryAfter is { } retryAfter)
            {
                // Rounds partial seconds up with a floor of 1: 2.3 s shows 3, and a zero delay
                // still shows 1.
                var seconds = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
                ValidationText.Text = $"Слишком много неверных попыток. Повторите через {seconds} секунд.";
                ConfirmButton.IsEnabled = false;
                _lockoutTimer.Start();
                return;
            }

            _lockoutTimer.Stop();
            ConfirmButton.IsEnabled = true;
            // Removes only the lockout message, so other error text set by ConfirmButton_Click
            // stays visible.
            if (ValidationText.Text.StartsWith("Слишком много", StringComparison.Ordinal))
            {
                ValidationText.Text = string.Empty;
            }
        }
        finally
        {
            _isRefreshingLockout = false;
        }
    }

    private void FocusCurrentField()
    {
        var element = _isResetAuthorized ? (IInputElement)NewPinBox : ServicePinBox;
        element.Focus();
        Keyboard.Focus(element);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape cancels in either stage, including after authorization succeeded.
        DialogResult = false;
        Close();
        e.Handled = true;
    }

    private void PinBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects the whole input if any character is not an ASCII digit, so "1a" inserts nothing.
        e.Handled = e.Text.Any(character => !char.IsAsciiDigit(character));
    }

    private static void PinBox_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText) ||
            e.SourceDataObject.GetData(DataFormats.UnicodeText) is not string text ||
            text.Any(character => !char.IsAsciiDigit(character)))
        {
            // Cancels the paste when there is no Unicode text or any non-digit; "12 34" is
            // rejected entirely, not trimmed.
            e.CancelCommand();
        }
    }
}
