/*
 * Code-behind for a login dialog that passes the password box's content to the view model's submit
 * method when the login button is clicked or Enter is pressed, and clears the box afterwards. It
 * closes with a true dialog result once the current view model raises AuthenticationCompleted.
 * Exit and password recovery both close with false, and recovery also sets a flag. The support
 * button's text and visibility come from an optional support service when the window loads.
 */
using System.Windows;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.App.ViewModels;

namespace ZALDEREL.Checklist.App.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        DialogWorkArea.Fit(this);
        Loaded += (_, _) => LoginInput.Focus();
        Loaded += (_, _) =>
        {
            // With no support service, the content becomes null and the button is collapsed by the
            // next statement.
            SupportButton.Content = SupportService?.ButtonText.ToUpperInvariant();
            SupportButton.Visibility = SupportService?.IsVisible(SupportEntryPoint.Login) == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        };
        DataContextChanged += LoginWindow_DataContextChanged;
    }

    private LoginViewModel? ViewModel => DataContext as LoginViewModel;

    public bool PasswordRecoveryRequested { get; private set; }

    public IClientSupportService? SupportService { get; init; }

    private void LoginWindow_DataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        // Detaching the old view model keeps a replaced one from closing this window.
        if (e.OldValue is LoginViewModel oldViewModel)
        {
            oldViewModel.AuthenticationCompleted -= ViewModel_AuthenticationCompleted;
        }

        if (e.NewValue is LoginViewModel newViewModel)
        {
            newViewModel.AuthenticationCompleted += ViewModel_AuthenticationCompleted;
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        await SubmitAsync();
    }

    private async void PasswordInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        // Marking Enter handled stops further handlers from also processing the key.
        e.Handled = true;
        await SubmitAsync();
    }

    private async Task SubmitAsync()
    {
        if (ViewModel is null)
        {
            return;
        }

        var password = PasswordInput.Password;
        try
        {
            await ViewModel.SubmitAsync(password);
        }
        finally
        {
            // Runs in finally, so the password is cleared even when submission throws.
            PasswordInput.Clear();
        }
    }

    private void ViewModel_AuthenticationCompleted(object? sender, EventArgs e)
    {
        // Setting DialogResult closes a window shown with ShowDialog.
        DialogResult = true;
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void PasswordRecoveryButton_Click(object sender, RoutedEventArgs e)
    {
        // Set before DialogResult closes the window, so the flag is already true when ShowDialog
        // returns.
        PasswordRecoveryRequested = true;
        DialogResult = false;
    }

    private async void SupportButton_Click(object sender, RoutedEventArgs e)
    {
        if (SupportService is not null)
        {
            await SupportService.OpenAsync(SupportEntryPoint.Login);
        }
    }
}
