/*
 * Synchronous ICommand over a delegate; CanExecuteChanged fires only through
 * RaiseCanExecuteChanged, and a missing predicate means always executable.
 */
using System.Windows.Input;

namespace ZALDEREL.Checklist.App.Commands;

public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => execute();
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
