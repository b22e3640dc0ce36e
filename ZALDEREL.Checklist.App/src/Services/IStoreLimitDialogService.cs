namespace ZALDEREL.Checklist.App.Services;

public interface IStoreLimitDialogService
{
    void Show();

    /// <summary>
    /// True means the limit dialog was shown and the caller stops before creating a location.
    /// </summary>
    Task<bool> CheckBeforeCreateAsync();
}
