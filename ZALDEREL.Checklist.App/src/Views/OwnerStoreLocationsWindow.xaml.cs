/*
 * Shows the store locations window bound to the given view model, and refreshes its data once the
 * window has loaded.
 */
using System.Windows;
using ZALDEREL.Checklist.App.ViewModels;

namespace ZALDEREL.Checklist.App.Views;

public partial class OwnerStoreLocationsWindow : Window
{
    public OwnerStoreLocationsWindow(OwnerStoreLocationsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += async (_, _) => await viewModel.RefreshAsync();
    }
}
