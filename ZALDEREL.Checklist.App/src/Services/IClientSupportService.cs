/*
 * Supplies the support button text, its visibility per entry point, and opening.
 */
namespace ZALDEREL.Checklist.App.Services;

public interface IClientSupportService
{
    string ButtonText { get; }

    bool IsVisible(SupportEntryPoint entryPoint);

    Task OpenAsync(SupportEntryPoint entryPoint, CancellationToken cancellationToken = default);
}
