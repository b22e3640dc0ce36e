using System.Windows;

namespace ZALDEREL.Checklist.App.Views;

/// <summary>
/// Binds to a TaskEditorViewModel; the dialog service closes the window when the view model asks.
/// </summary>
public partial class TaskEditorWindow : Window
{
    public TaskEditorWindow()
    {
        InitializeComponent();
        DialogWorkArea.Fit(this);
    }
}
