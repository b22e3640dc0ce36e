using System.Windows.Input;
using System.Windows.Threading;
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.Application.Services;

namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// IdleTimeout without keyboard or mouse input ends owner mode; CheckInterval is how often that is
/// checked.
/// </summary>
public sealed record OwnerModeInactivityOptions(TimeSpan IdleTimeout, TimeSpan CheckInterval)
{
    /// <summary>
    /// The idle limit matches the owner PIN session's own timeout.
    /// </summary>
    public static OwnerModeInactivityOptions Default { get; } =
        new(OwnerPinService.AdministrativeSessionTimeout, TimeSpan.FromSeconds(15));
}

/// <summary>
/// Returns the computer to employee mode when the owner leaves it idle or Windows locks the
/// session: owner dialogs are closed, the PIN session is locked and OwnerModeLocked is raised.
/// Input while owner mode lasts keeps the PIN session alive.
/// </summary>
public sealed class OwnerModeInactivityCoordinator : IDisposable
{
    private readonly IOwnerModeSessionController _controller;
    private readonly IOwnerModeWindowCloser _windowCloser;
    private readonly OwnerModeInactivityOptions _options;
    private readonly TimeProvider _timeProvider;
    private Dispatcher? _dispatcher;
    private ITimer? _timer;
    private DateTimeOffset _lastActivityUtc;
    private bool _isLocking;

    public OwnerModeInactivityCoordinator(
        IOwnerModeSessionController controller,
        IOwnerModeWindowCloser windowCloser,
        OwnerModeInactivityOptions options,
        TimeProvider timeProvider)
    {
        _controller = controller;
        _windowCloser = windowCloser;
        _options = options;
        _timeProvider = timeProvider;
        _lastActivityUtc = timeProvider.GetUtcNow();
    }

    public event EventHandler<OwnerModeLockedEventArgs>? OwnerModeLocked;

    /// <summary>
    /// Must run on the UI thread, whose dispatcher receives the checks.
    /// </summary>
    public void Start()
    {
        if (_timer is not null)
            return;

        var dispatcher = _dispatcher = Dispatcher.CurrentDispatcher;
        _lastActivityUtc = _timeProvider.GetUtcNow();
        InputManager.Current.PreProcessInput += InputManager_PreProcessInput;
        // A new owner mode starts its idle time afresh.
        _controller.ModeChanged += Controller_ModeChanged;
        _timer = _timeProvider.CreateTimer(
            _ => dispatcher.BeginInvoke(new Func<Task>(CheckIdleAsync)),
            null,
            _options.CheckInterval,
            _options.CheckInterval);
    }

    public Task HandleSessionLockAsync() => LockAsync();

    public void PrepareForSessionEnding() => _controller.PrepareForSessionEnding();

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        if (_dispatcher is not null)
        {
            InputManager.Current.PreProcessInput -= InputManager_PreProcessInput;
            _controller.ModeChanged -= Controller_ModeChanged;
        }
    }

    private void InputManager_PreProcessInput(object sender, PreProcessInputEventArgs e)
    {
        if (e.StagingItem.Input is not (KeyboardEventArgs or MouseButtonEventArgs or MouseWheelEventArgs))
            return;

        _lastActivityUtc = _timeProvider.GetUtcNow();
        if (_controller.CurrentMode != OwnerModeKind.None)
            _controller.RecordUserActivity();
    }

    private void Controller_ModeChanged(object? sender, EventArgs e) => _lastActivityUtc = _timeProvider.GetUtcNow();

    private async Task CheckIdleAsync()
    {
        if (_timeProvider.GetUtcNow() - _lastActivityUtc >= _options.IdleTimeout)
            await LockAsync();
    }

    private async Task LockAsync()
    {
        var mode = _controller.CurrentMode;
        // A mode that cannot be tracked (no store device bound) is left alone; the PIN session
        // still ends by its own timeout.
        if (_isLocking || mode == OwnerModeKind.None || !await _controller.CanTrackCurrentModeAsync())
            return;

        _isLocking = true;
        try
        {
            _windowCloser.CloseOwnerModeWindows();
            _controller.LockAdministrativeSession();
            if (await _controller.ReturnToEmployeeAsync())
                OwnerModeLocked?.Invoke(this, new OwnerModeLockedEventArgs(mode));
        }
        catch (Exception exception)
        {
            SafeClientDiagnostics.Capture(exception, "OwnerModeInactivityCoordinator.LockAsync");
        }
        finally
        {
            _isLocking = false;
        }
    }
}
