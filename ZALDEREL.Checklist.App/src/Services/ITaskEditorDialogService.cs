/*
 * Task editor dialog contract: ShowEditorAsync takes an optional task definition id and returns a
 * bool, and ConfirmArchive asks by task name.
 */
namespace ZALDEREL.Checklist.App.Services;

public interface ITaskEditorDialogService
{
    Task<bool> ShowEditorAsync(Guid? taskDefinitionId);

    bool ConfirmArchive(string taskName);
}
