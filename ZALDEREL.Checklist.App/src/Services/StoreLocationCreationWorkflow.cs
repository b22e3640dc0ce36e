/*
 * Runs the steps in order: name prompt, authentication refresh, creation, switching the session to
 * the new location, loading its data, and a final check that the selection held. Any failed step
 * stops the run and returns false. The pending location and its scope are kept in fields between
 * runs.
 */
using System.Windows;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// Creates a location, selects it and loads its data. The created location is kept across
/// runs, so a retry after a partial failure reuses it instead of creating a duplicate.
/// </summary>
public sealed class StoreLocationCreationWorkflow
{
    private readonly IClientAuthenticationService _authentication;
    private readonly IOwnerStoreLocationManagementService _management;
    private readonly IStoreLocationCreationDialogService _dialog;
    private readonly IStoreBootstrapWorkflow _bootstrap;
    private CreatedStoreLocation? _created;
    /// <summary>
    /// The organization and user account that the pending location was created under. It is
    /// compared on each run.
    /// </summary>
    private (Guid? OrganizationId, Guid? OwnerId)? _scope;

    public StoreLocationCreationWorkflow(
        IClientAuthenticationService authentication,
        IOwnerStoreLocationManagementService management,
        IStoreLocationCreationDialogService dialog,
        IStoreBootstrapWorkflow bootstrap)
    {
        _authentication = authentication;
        _management = management;
        _dialog = dialog;
        _bootstrap = bootstrap;
    }

    public async Task<bool> RunAsync()
    {
        var name = await _dialog.RequestNameAsync();
        if (name is null) return false;
        var authenticated = await _authentication.RefreshAsync();
        if (!authenticated.IsAuthenticated || authenticated.Session is null)
        {
            _dialog.ShowError(StoreLocationCreationStatus.Unauthorized);
            return false;
        }
        var scope = (authenticated.Session.OrganizationId, authenticated.Session.UserAccountId);
        // A pending location from another organization or account is dropped, so a retry after
        // signing in elsewhere creates a fresh location.
        if (_created is not null && _scope != scope)
        {
            _created = null;
            _scope = null;
        }
        if (_created is null)
        {
            // A failure here leaves no pending location, so the next run tries creation again.
            var creation = await _management.CreateAsync(name);
            if (creation.Status != StoreLocationCreationStatus.Success || creation.StoreLocation is null)
            {
                _dialog.ShowError(creation.Status);
                return false;
            }
            _created = creation.StoreLocation;
            _scope = scope;
        }

        // This selection switches the session to the new location before its data loads.
        var deviceSelection = await _authentication.SelectStoreLocationAsync(_created.Id);
        // Fails if the selection did not land on the new location. The pending location is kept,
        // so a retry skips creation.
        if (!deviceSelection.IsAuthenticated || deviceSelection.Session?.SelectedStoreLocationId != _created.Id)
        {
            _dialog.ShowCreatedRefreshPending();
            return false;
        }

        // A failed data load also keeps the pending location for a retry.
        if (!await _bootstrap.EnsureCurrentStoreAsync())
        {
            _dialog.ShowCreatedRefreshPending();
            return false;
        }

        // Selects the location again after loading, and also requires it to appear in the
        // session's location list.
        var persistedSelection = await _authentication.SelectStoreLocationAsync(_created.Id);
        if (!persistedSelection.IsAuthenticated
            || persistedSelection.Session?.SelectedStoreLocationId != _created.Id
            || !persistedSelection.Session.StoreLocations.Any(x => x.Id == _created.Id))
        {
            _dialog.ShowCreatedRefreshPending();
            return false;
        }
        // Cleared only after full success, so the next run creates a new location.
        _created = null;
        _scope = null;
        return true;
    }
}
