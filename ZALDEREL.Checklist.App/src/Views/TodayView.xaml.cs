using System.Windows.Controls;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.App.ViewModels;

namespace ZALDEREL.Checklist.App.Views;

public partial class TodayView : UserControl
{
    private TodayViewModel? _viewModel;

    public TodayView()
    {
        InitializeComponent();
        TodayInputDiagnostics.Attach(this);
        // The page view model outlives this view, which the main window builds anew on every visit,
        // so the view listens only while it is loaded.
        Loaded += (_, _) => Listen(DataContext as TodayViewModel);
        Unloaded += (_, _) => Listen(null);
        DataContextChanged += (_, _) =>
        {
            if (IsLoaded) Listen(DataContext as TodayViewModel);
        };
    }

    private void Listen(TodayViewModel? viewModel)
    {
        if (_viewModel is not null) _viewModel.MetricInputRequested -= OnMetricInputRequested;
        _viewModel = viewModel;
        if (_viewModel is not null) _viewModel.MetricInputRequested += OnMetricInputRequested;
    }

    /// <summary>
    /// A metric's "fill in" action brings its row into view and puts the caret in its answer box.
    /// </summary>
    private void OnMetricInputRequested(Guid taskId)
    {
        var item = ShiftMetricsList.Items.OfType<TaskItemViewModel>().FirstOrDefault(task => task.Id == taskId);
        if (item is null || ShiftMetricsList.ItemContainerGenerator.ContainerFromItem(item) is not ContentPresenter row)
            return;

        row.BringIntoView();
        if (row.ContentTemplate?.FindName("AnswerInput", row) is TextBox input)
            input.Focus();
    }
}
