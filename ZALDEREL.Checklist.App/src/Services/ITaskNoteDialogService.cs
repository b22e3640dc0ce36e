/*
 * Contract for showing a single task note presentation.
 */
using ZALDEREL.Checklist.App.Presentation;

namespace ZALDEREL.Checklist.App.Services;

public interface ITaskNoteDialogService
{
    void Show(TaskNotePresentation note);
}
