/*
 * Runs the owner e-mail verification dialog: requesting a code, confirming it, and closing with a
 * positive result once the view model raises VerificationCompleted. The texts depend on
 * ProductProfiles.Current: the self-service profile changes the title, the button and the final
 * message. The VerificationCompleted subscription follows the DataContext, and the support
 * button's text and visibility are read from SupportService at Loaded time.
 */
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.App.ViewModels;
using ZALDEREL.Checklist.Domain;
using System.Windows;

namespace ZALDEREL.Checklist.App.Views;

public partial class EmailVerificationWindow : Window
{
    public IClientSupportService? SupportService { get; init; }

    private EmailVerificationViewModel? ViewModel => DataContext as EmailVerificationViewModel;

    public EmailVerificationWindow()
    {
        InitializeComponent();
        // These overrides replace the XAML texts only in the self-service profile; other profiles
        // keep the markup defaults.
        if (ProductProfiles.Current.SelfServiceOnboarding)
        {
            VerificationTitle.Text = "Подтвердите почту";
            ConfirmEmailButton.Content = "ПОДТВЕРДИТЬ ПОЧТУ";
        }
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) =>
        {
            SupportButton.Content = SupportService?.ButtonText.ToUpperInvariant();
            SupportButton.Visibility = SupportService?.IsVisible(SupportEntryPoint.Onboarding) == true
                ? Visibility.Visible : Visibility.Collapsed;
        };
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing the old view model keeps a discarded instance from showing the message and
        // closing this window.
        if (e.OldValue is EmailVerificationViewModel oldViewModel)
            oldViewModel.VerificationCompleted -= VerificationCompleted;
        if (e.NewValue is EmailVerificationViewModel newViewModel)
            newViewModel.VerificationCompleted += VerificationCompleted;
    }

    private async void RequestCodeButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null) await ViewModel.RequestCodeAsync();
        // Focus moves to the code box after the request finishes, whether or not it succeeded, so
        // the user can type the code at once.
        CodeInput.Focus();
    }

    private async void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null) await ViewModel.ConfirmAsync();
    }

    private void VerificationCompleted(object? sender, EventArgs e)
    {
        // The message box is modal, so the dialog closes only after the user acknowledges it; its
        // caption is the current profile name.
        ClientMessageBox.Show(
            ProductProfiles.Current.SelfServiceOnboarding
                ? "Электронная почта владельца подтверждена."
                : "E-mail владельца подтверждён.",
            ProductProfiles.Current.Name, MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
    }

    private async void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        if (SupportService is not null)
            await SupportService.OpenAsync(SupportEntryPoint.Onboarding);
    }
}
