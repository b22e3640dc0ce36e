using System.Windows.Input;

namespace ZALDEREL.Checklist.App.ViewModels;

/// <summary>
/// One button of the main window's side bar.
/// </summary>
public sealed record MainWindowItem(string Title, ICommand Command);
