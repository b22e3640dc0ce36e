/*
 * Opens a modal editor for a store internal task, prefilled with a default work date, and reports
 * whether the editor closed with a positive result.
 */
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.App.Views;
using ZALDEREL.Checklist.Application.Services;

namespace ZALDEREL.Checklist.App.Services;

public sealed class StoreInternalTaskDialogService : IStoreInternalTaskDialogService
{
    private readonly IStoreInternalTaskService _service;

    public StoreInternalTaskDialogService(IStoreInternalTaskService service)
    {
        _service = service;
    }

    public Task<bool> ShowAsync(DateOnly defaultWorkDate)
    {
        var viewModel = new StoreInternalTaskEditorViewModel(_service, defaultWorkDate);
        var window = new StoreInternalTaskEditorWindow
        {
            DataContext = viewModel,
            Owner = System.Windows.Application.Current.MainWindow,
        };
        // The view model ends the dialog through this event, and its result becomes the
        // DialogResult.
        viewModel.CloseRequested += result =>
        {
            window.DialogResult = result;
            window.Close();
        };
        // ShowDialog blocks, so the returned task is already complete.
        return Task.FromResult(window.ShowDialog() == true);
    }
}
