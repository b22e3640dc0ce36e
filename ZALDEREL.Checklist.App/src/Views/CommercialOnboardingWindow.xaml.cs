/*
 * Hosts the commercial onboarding form and closes it with a positive dialog result once the bound
 * view model raises Completed. The window only forwards clicks: Continue awaits the view model's
 * SubmitAsync, and the support button hands off to the optional support service. The Completed
 * subscription follows the DataContext, so a view model assigned after construction is picked up.
 * SupportService should be set before the window loads, because its button text and visibility are
 * read once in the Loaded handler.
 */
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.App.ViewModels;
using System.Windows;

namespace ZALDEREL.Checklist.App.Views;

public partial class CommercialOnboardingWindow : Window
{
    public IClientSupportService? SupportService { get; init; }

    private CommercialOnboardingViewModel? ViewModel => DataContext as CommercialOnboardingViewModel;

    public CommercialOnboardingWindow()
    {
        InitializeComponent();
        // Caps the window at the work area minus 32 pixels but never below 350×440; a
        // 1040-pixel-tall work area gives a MaxHeight of 1008, and a 300-pixel one still gives
        // 350.
        MaxHeight = Math.Max(350, SystemParameters.WorkArea.Height - 32);
        MaxWidth = Math.Max(440, SystemParameters.WorkArea.Width - 32);
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) =>
        {
            OrganizationInput.Focus();
            // Without a service the content becomes null, and the next statement collapses the
            // button, because a null comparison with true fails.
            SupportButton.Content = SupportService?.ButtonText.ToUpperInvariant();
            SupportButton.Visibility = SupportService?.IsVisible(SupportEntryPoint.Onboarding) == true
                ? Visibility.Visible : Visibility.Collapsed;
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old view model stops a replaced instance from still closing this
        // window.
        if (e.OldValue is CommercialOnboardingViewModel oldViewModel)
            oldViewModel.Completed -= OnCompleted;
        if (e.NewValue is CommercialOnboardingViewModel newViewModel)
            newViewModel.Completed += OnCompleted;
    }

    private async void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null) await ViewModel.SubmitAsync();
    }

    /// <summary>
    /// Setting DialogResult closes a window opened with ShowDialog and returns true to the caller.
    /// </summary>
    private void OnCompleted(object? sender, EventArgs e) => DialogResult = true;

    private async void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        if (SupportService is not null)
            await SupportService.OpenAsync(SupportEntryPoint.Onboarding);
    }
}
