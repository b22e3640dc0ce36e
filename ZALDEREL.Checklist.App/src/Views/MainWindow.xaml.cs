/*
 * Adjusts the sidebar layout by writing size, margin, column and visibility values into the
 * window's resources based on its height. It runs once at construction with a height of 600 and
 * again on every size change. Each time the window is activated, it also refreshes the license
 * notice through the view model.
 */
using System.Windows;
using ZALDEREL.Checklist.App.ViewModels;

namespace ZALDEREL.Checklist.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Seeds every resource with the very compact values before the first SizeChanged event.
        SetSidebarDensity(600);
        Activated += async (_, _) =>
        {
            if (DataContext is MainWindowViewModel viewModel)
            {
                // Activated fires each time the window regains focus, so the notice is refreshed
                // repeatedly.
                await viewModel.RefreshLicenseNoticeAsync();
            }
        };
        SizeChanged += (_, _) => SetSidebarDensity(ActualHeight);
    }

    private void SetSidebarDensity(double height)
    {
        // Two thresholds give three tiers: at 700 the sidebar is compact (header 64), and at 600
        // it is very compact (header 48, two navigation columns).
        var compact = height < 850;
        var veryCompact = height < 650;
        Resources["Sidebar.HeaderHeight"] = new GridLength(
            veryCompact ? 48 : compact ? 64 : 96);
        Resources["Sidebar.FooterHeight"] = veryCompact
            ? new GridLength(24)
            : FindResource("Brand.FooterHeight");
        Resources["Sidebar.NavigationColumns"] = veryCompact ? 2 : 1;
        Resources["Sidebar.SecondaryVisibility"] = veryCompact
            ? Visibility.Collapsed
            : Visibility.Visible;
        Resources["Sidebar.NavigationPadding"] = veryCompact
            ? new Thickness(6, 4, 6, 4)
            : compact
                ? new Thickness(12, 5, 12, 5)
                : new Thickness(15, 10, 15, 10);
        Resources["Sidebar.NavigationMargin"] = compact
            ? new Thickness(8, 1, 8, 1)
            : new Thickness(12, 3, 12, 3);
        Resources["Sidebar.NavigationAreaMargin"] = compact
            ? new Thickness(0, 6, 0, 4)
            : new Thickness(0, 20, 0, 12);
        Resources["Sidebar.BodyMargin"] = compact
            ? new Thickness(12, 0, 12, 8)
            : new Thickness(24, 0, 24, 20);
        Resources["Sidebar.SectionMargin"] = compact
            ? new Thickness(0, 0, 0, 4)
            : new Thickness(0, 0, 0, 18);
        Resources["Sidebar.ButtonHeight"] = veryCompact ? 30.0 : compact ? 32.0 : 42.0;
        Resources["Sidebar.ButtonPadding"] = compact
            ? new Thickness(4, 3, 4, 3)
            : new Thickness(10, 7, 10, 7);
        Resources["Sidebar.ActionMargin"] = compact
            ? new Thickness(2, 3, 2, 0)
            : new Thickness(0, 8, 0, 0);
        Resources["Sidebar.CardPadding"] = compact
            ? new Thickness(6)
            : new Thickness(10);
        // This threshold is separate from the others: at a height of 900 the sidebar is not
        // compact but still uses two action columns.
        Resources["Sidebar.ActionColumns"] = height < 1100 ? 2 : 1;
    }
}
