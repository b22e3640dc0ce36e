using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.Services;

/// <summary>Shared post-selection step that applies store runtime settings only in an authorized store context.</summary>
public sealed class StoreRuntimeSettingsApplicator
{
    private readonly IOnlineSessionContext _sessionContext;
    private readonly IStoreSettingsService _storeSettingsService;
    private readonly IStoreRuntimeSettingsService _runtimeSettingsService;

    public StoreRuntimeSettingsApplicator(
        IOnlineSessionContext sessionContext,
        IStoreSettingsService storeSettingsService,
        IStoreRuntimeSettingsService runtimeSettingsService)
    {
        _sessionContext = sessionContext;
        _storeSettingsService = storeSettingsService;
        _runtimeSettingsService = runtimeSettingsService;
    }

    public bool CanApplyForCurrentSession
    {
        get
        {
            var session = _sessionContext.Session;
            // True only with a selected location and either a store device or a signed-in
            // administrator. Other accounts and sessions without a location are excluded.
            return session?.SelectedStoreLocationId is not null
                && (session.PrincipalType == Application.Models.RuntimePrincipalType.StoreDevice ||
                    (session?.PrincipalType == Application.Models.RuntimePrincipalType.UserAccount &&
                     session.EmployeeRole == EmployeeRole.Administrator));
        }
    }

    public async Task<StoreRuntimeSettingsApplyResult> ApplyForCurrentSessionAsync(
        CancellationToken cancellationToken = default)
    {
        // A session that may not apply settings gets Success, not an error, so callers carry on
        // without applying.
        if (!CanApplyForCurrentSession)
        {
            return StoreRuntimeSettingsApplyResult.Success;
        }

        // Settings are read fresh on every call, and the cancellation token is passed to both the
        // read and the apply.
        var settings = await _storeSettingsService.GetAsync(cancellationToken);
        return await _runtimeSettingsService.ApplyAsync(settings, cancellationToken);
    }
}
