/*
 * ICommand wrapper for an async delegate that blocks re-entry while a run is in progress and
 * raises CanExecuteChanged on start and finish, so bound controls disable and re-enable.
 */
using System.Windows.Input;
using ZALDEREL.Checklist.App.Services;

namespace ZALDEREL.Checklist.App.Commands;

public sealed class AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private bool _isExecuting;

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isExecuting && (canExecute?.Invoke() ?? true);

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Failures are recorded with the delegate's declaring type and method name, then rethrown from
    /// this async void method onto the caller's synchronization context.
    /// </summary>
    public async void Execute(object? parameter)
    {
        try { await ExecuteAsync(parameter); }
        catch (Exception exception)
        {
            SafeClientDiagnostics.Capture(
                exception,
                execute.Method.DeclaringType?.FullName + "." + execute.Method.Name);
            throw;
        }
    }

    public async Task ExecuteAsync(object? parameter = null)
    {
        if (!CanExecute(parameter)) return;
        _isExecuting = true;
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        try { await execute(); }
        finally
        {
            _isExecuting = false;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
