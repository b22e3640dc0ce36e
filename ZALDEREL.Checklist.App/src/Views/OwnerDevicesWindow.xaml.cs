/*
 * Shows the owner-devices view model in this window, refreshing it when the window loads and again
 * each time the online session changes. Session notifications may arrive off the UI thread, so
 * they are re-posted to the dispatcher first. Closing the window sets a flag, detaches the session
 * handler and invalidates the view model, so later callbacks do nothing.
 */
using System.Windows;
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.App.Views;

public partial class OwnerDevicesWindow : Window
{
    private readonly OwnerDevicesViewModel _viewModel;
    private readonly IOnlineSessionContext _session;
    /// <summary>
    /// Set on close so that a callback queued through BeginInvoke before closing, but run after it,
    /// returns without touching the view model.
    /// </summary>
    private bool _closed;

    public OwnerDevicesWindow(OwnerDevicesViewModel viewModel, IOnlineSessionContext session)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _session = session;
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.RefreshAsync();
        _session.SessionChanged += SessionChanged;
        Closed += (_, _) =>
        {
            _closed = true;
            _session.SessionChanged -= SessionChanged;
            viewModel.Invalidate();
        };
    }

    private async void SessionChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Re-enters this same handler on the UI thread and returns, so the remaining steps run
            // only on the dispatcher thread.
            Dispatcher.BeginInvoke((Action)(() => SessionChanged(sender, e)));
            return;
        }
        if (_closed)
        {
            return;
        }
        // Invalidated before refreshing, so state from the previous session is dropped before the
        // reload.
        _viewModel.Invalidate();
        await _viewModel.RefreshAsync();
    }
}
