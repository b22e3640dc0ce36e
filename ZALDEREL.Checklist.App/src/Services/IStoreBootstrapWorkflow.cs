/*
 * Declares store bootstrapping, whose token overload by default discards the token, and an
 * apply-result record with one shared success instance.
 */
namespace ZALDEREL.Checklist.App.Services;

public interface IStoreBootstrapWorkflow
{
    Task<bool> EnsureCurrentStoreAsync();

    Task<bool> EnsureCurrentStoreAsync(CancellationToken cancellationToken)
        => EnsureCurrentStoreAsync();
}

public sealed record StoreRuntimeSettingsApplyResult(
    bool Succeeded,
    string? ErrorMessage = null)
{
    public static StoreRuntimeSettingsApplyResult Success { get; } = new(true);
}
