/*
 * Opens the daily rules editor as a modal window over the main window and reports whether it
 * closed with a true result, which the view model signals through CloseRequested.
 */
using System.Windows;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.App.Views;

namespace ZALDEREL.Checklist.App.Services;

public sealed class DailyRulesEditorDialogService : IDailyRulesEditorDialogService
{
    private readonly IDailyRulesService _dailyRulesService;
    private readonly IOnlineSessionContext _sessionContext;
    private readonly IOwnerDelegatedEmployeeModeContext _delegatedMode;
    private readonly IOwnerPinService _ownerPin;

    public DailyRulesEditorDialogService(
        IDailyRulesService dailyRulesService,
        IOnlineSessionContext sessionContext,
        IOwnerDelegatedEmployeeModeContext delegatedMode,
        IOwnerPinService ownerPin)
    {
        _dailyRulesService = dailyRulesService;
        _sessionContext = sessionContext;
        _delegatedMode = delegatedMode;
        _ownerPin = ownerPin;
    }

    public async Task<bool> ShowAsync()
    {
        // Delegated employee mode blocks the editor even when administrative access is allowed;
        // either refusal returns false without showing anything.
        if (_delegatedMode.IsActive || !AdministrativeAccess.IsAllowed(_ownerPin, _sessionContext))
        {
            return false;
        }

        var viewModel = new RulesManagementViewModel(_dailyRulesService);
        // Rules load before the window exists, so a loading exception reaches the caller with no
        // window shown.
        await viewModel.LoadAsync();

        var window = new RulesManagementWindow
        {
            DataContext = viewModel,
            Owner = System.Windows.Application.Current.MainWindow
        };

        // Setting DialogResult from the view model's result is what ShowDialog below returns.
        viewModel.CloseRequested += result =>
        {
            window.DialogResult = result;
            window.Close();
        };

        return window.ShowDialog() == true;
    }
}
