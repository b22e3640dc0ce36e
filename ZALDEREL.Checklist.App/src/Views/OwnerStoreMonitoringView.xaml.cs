/*
 * Code-behind for the store monitoring view; it passes date-picker changes to its view model's
 * SelectDateAsync.
 */
using System.Windows.Controls;
using ZALDEREL.Checklist.App.ViewModels;

namespace ZALDEREL.Checklist.App.Views;

public partial class OwnerStoreMonitoringView : UserControl
{
    public OwnerStoreMonitoringView()
    {
        InitializeComponent();
    }

    private async void OnSelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes that fire before the control is loaded, or when the
        // DataContext is a different type.
        if (!IsLoaded || DataContext is not OwnerStoreMonitoringViewModel viewModel || sender is not DatePicker picker)
        {
            return;
        }

        // A null SelectedDate, meaning the picker was cleared, is passed through unchanged.
        await viewModel.SelectDateAsync(picker.SelectedDate);
    }
}
