namespace ZALDEREL.Checklist.App.Services;

public interface IStoreInternalTaskDialogService
{
    /// <summary>
    /// True only when an internal task was saved.
    /// </summary>
    Task<bool> ShowAsync(DateOnly defaultWorkDate);
}
