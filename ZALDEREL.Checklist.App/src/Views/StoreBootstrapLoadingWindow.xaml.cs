/*
 * Progress window whose status text is set through SetStatus; Cancel shows a cancelling status and
 * raises CancelRequested, leaving the actual cancellation to subscribers.
 */
using System.Windows;

namespace ZALDEREL.Checklist.App.Views;

public partial class StoreBootstrapLoadingWindow : Window
{
    public StoreBootstrapLoadingWindow()
    {
        InitializeComponent();
    }

    public event EventHandler? CancelRequested;

    public void SetStatus(string message)
    {
        StatusText.Text = message;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Отмена загрузки...";
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }
}
