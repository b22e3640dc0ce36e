/*
 * Password recovery dialog code-behind: button clicks call into the PasswordRecoveryViewModel
 * found on the DataContext, while the view itself manages focus and the password boxes. The
 * handler for the model's PasswordResetCompleted event moves to each new DataContext, and when it
 * fires a confirmation is shown and the dialog closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.App.ViewModels;

namespace ZALDEREL.Checklist.App.Views;

public partial class PasswordRecoveryWindow : Window
{
    public PasswordRecoveryWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => EmailInput.Focus();
        DataContextChanged += OnDataContextChanged;
    }

    private PasswordRecoveryViewModel? ViewModel => DataContext as PasswordRecoveryViewModel;

    private void OnDataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the old model stops a replaced model from closing this dialog.
        if (e.OldValue is PasswordRecoveryViewModel old)
            old.PasswordResetCompleted -= PasswordResetCompleted;
        if (e.NewValue is PasswordRecoveryViewModel updated)
            updated.PasswordResetCompleted += PasswordResetCompleted;
    }

    private async void RequestCodeButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
            await ViewModel.RequestCodeAsync();

        // Focus moves to the code field only when the request left IsCodeRequested true.
        if (ViewModel?.IsCodeRequested == true)
            CodeInput.Focus();
    }

    private async void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
            return;

        try
        {
            await ViewModel.ResetPasswordAsync(
                PasswordInput.Password,
                PasswordConfirmationInput.Password);
        }
        finally
        {
            // Cleared in finally, so typed passwords are wiped even if the reset throws.
            PasswordInput.Clear();
            PasswordConfirmationInput.Clear();
        }
    }

    private void AnotherCodeButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.RequestAnotherCode();
        EmailInput.Focus();
    }

    private void PasswordResetCompleted(object? sender, EventArgs e)
    {
        ClientMessageBox.Show(
            "Пароль изменён. Теперь войдите с новым паролем.",
            Domain.ProductProfiles.Current.Name,
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        DialogResult = true;
    }
}
