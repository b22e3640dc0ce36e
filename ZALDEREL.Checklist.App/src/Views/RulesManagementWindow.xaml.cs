/*
 * Window for managing rules; an add-rule click queues ScrollToEnd at Loaded priority so the scroll
 * runs after pending layout work.
 */
using System.Windows;

namespace ZALDEREL.Checklist.App.Views;

public partial class RulesManagementWindow : Window
{
    public RulesManagementWindow()
    {
        InitializeComponent();
    }

    private void OnAddRuleClick(object sender, RoutedEventArgs e)
    {
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            RulesScrollViewer.ScrollToEnd);
    }
}
