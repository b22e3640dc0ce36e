using ZALDEREL.Checklist.App.Presentation;
using ZALDEREL.Checklist.App.Views;

namespace ZALDEREL.Checklist.App.Services;

public sealed class TaskNoteDialogService : ITaskNoteDialogService
{
    /// <summary>
    /// Modal over the visible main window; the note is only read.
    /// </summary>
    public void Show(TaskNotePresentation note)
    {
        var window = new TaskNoteWindow(note);
        if (System.Windows.Application.Current?.MainWindow is { IsVisible: true } owner)
            window.Owner = owner;
        window.ShowDialog();
    }
}
