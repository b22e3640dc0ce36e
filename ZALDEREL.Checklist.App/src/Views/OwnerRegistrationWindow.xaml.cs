/*
 * Code-behind for a registration dialog whose DataContext is an OwnerRegistrationViewModel.
 * Passwords go straight from the password boxes into the view model's SubmitAsync, and the window
 * closes with DialogResult true when the view model raises RegistrationCompleted. The login button
 * closes with false but sets LoginRequested, so a caller can tell "go to login" apart from a plain
 * cancel. The support and legal-document buttons open their own windows.
 */
using System.Windows;
using System.Windows.Input;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.App.ViewModels;
using Controls = System.Windows.Controls;

namespace ZALDEREL.Checklist.App.Views;

public partial class OwnerRegistrationWindow : Window
{
    public OwnerRegistrationWindow()
    {
        InitializeComponent();
        DialogWorkArea.Fit(this);
        Loaded += (_, _) =>
        {
            // In commercial mode the owner name field gets initial focus; otherwise the
            // organization field does.
            if (ViewModel?.IsCommercial == true)
            {
                OwnerNameInput.Focus();
            }
            else
            {
                OrganizationInput.Focus();
            }

            // With no SupportService, Content becomes null and the visibility check fails, so the
            // button collapses.
            SupportButton.Content = SupportService?.ButtonText.ToUpperInvariant();
            SupportButton.Visibility = SupportService?.IsVisible(
                SupportEntryPoint.Onboarding) == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        };
        DataContextChanged += OnDataContextChanged;
    }

    public bool LoginRequested { get; private set; }
    public IClientSupportService? SupportService { get; init; }

    private OwnerRegistrationViewModel? ViewModel => DataContext as OwnerRegistrationViewModel;

    /// <summary>
    /// Moves the RegistrationCompleted subscription from the old view model to the new one, so a
    /// replaced view model can no longer close this window.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is OwnerRegistrationViewModel oldViewModel)
        {
            oldViewModel.RegistrationCompleted -= RegistrationCompleted;
        }

        if (e.NewValue is OwnerRegistrationViewModel viewModel)
        {
            viewModel.RegistrationCompleted += RegistrationCompleted;
        }
    }

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        await SubmitAsync();
    }

    private async void PasswordConfirmationInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await SubmitAsync();
        }
    }

    private async Task SubmitAsync()
    {
        if (ViewModel is null)
        {
            return;
        }

        // The finally block clears both password boxes even when SubmitAsync throws; the exception
        // still propagates to the click or key handler.
        try
        {
            await ViewModel.SubmitAsync(
                PasswordInput.Password,
                PasswordConfirmationInput.Password);
        }
        finally
        {
            PasswordInput.Clear();
            PasswordConfirmationInput.Clear();
        }
    }

    private void RegistrationCompleted(object? sender, EventArgs e)
    {
        // Setting DialogResult on a window shown with ShowDialog also closes it.
        DialogResult = true;
    }

    private void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        LoginRequested = true;
        // LoginRequested is set before DialogResult, because assigning DialogResult closes the
        // window.
        DialogResult = false;
    }

    private async void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        if (SupportService is not null)
        {
            await SupportService.OpenAsync(SupportEntryPoint.Onboarding);
        }
    }

    private void PersonalDataConsentLink_Click(object sender, RoutedEventArgs e)
    {
        ShowLegalDocument(LegalDocumentKind.PersonalDataConsent);
    }

    private void TermsLink_Click(object sender, RoutedEventArgs e)
    {
        ShowLegalDocument(LegalDocumentKind.Terms);
    }

    private void PrivacyLink_Click(object sender, RoutedEventArgs e)
    {
        ShowLegalDocument(LegalDocumentKind.PrivacyPolicy);
    }

    private void ShowLegalDocument(
        LegalDocumentKind kind)
    {
        var window = new LegalDocumentWindow(kind, null)
        {
            Owner = this
        };
        window.ShowDialog();
    }
}
