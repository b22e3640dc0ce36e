namespace ZALDEREL.Checklist.App.Services;

public interface IDailyRulesEditorDialogService
{
    /// <summary>
    /// True only when the editor saved the rules.
    /// </summary>
    Task<bool> ShowAsync();
}
