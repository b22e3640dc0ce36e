/*
 * Shows a task note. The given TaskNotePresentation becomes the data context for the markup's
 * bindings, and the close button simply closes the window.
 */
using System.Windows;
using ZALDEREL.Checklist.App.Presentation;

namespace ZALDEREL.Checklist.App.Views;

public partial class TaskNoteWindow : Window
{
    public TaskNoteWindow(TaskNotePresentation note)
    {
        InitializeComponent();
        DialogWorkArea.Fit(this);
        DataContext = note;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
}
