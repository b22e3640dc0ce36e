/*
 * Forwards date-picker changes in the history view to HistoryViewModel.SelectDateAsync.
 */
using ZALDEREL.Checklist.App.ViewModels;
using System.Windows.Controls;

namespace ZALDEREL.Checklist.App.Views;

public partial class HistoryView : UserControl
{
    public HistoryView() => InitializeComponent();

    private async void OnSelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised before the view is loaded are ignored; a cleared picker passes
        // null to the view model.
        if (IsLoaded
            && DataContext is HistoryViewModel viewModel
            && sender is DatePicker picker)
        {
            await viewModel.SelectDateAsync(picker.SelectedDate);
        }
    }
}
