/*
 * Collects a setup code and a new password twice, then hands them to the view model. Both the
 * button and Enter in the confirmation box lead to a single SubmitAsync. The window closes with
 * true when the view model raises SetupCompleted, or with false on Cancel.
 */
using ZALDEREL.Checklist.App.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace ZALDEREL.Checklist.App.Views;

public partial class InitialOwnerSetupWindow : Window
{
    private InitialOwnerSetupViewModel? ViewModel => DataContext as InitialOwnerSetupViewModel;

    public InitialOwnerSetupWindow()
    {
        InitializeComponent();
        // Fitting runs after InitializeComponent, so sizes set in XAML exist to be clamped.
        DialogWorkArea.Fit(this);
        Loaded += (_, _) => SetupCodeInput.Focus();
        DataContextChanged += InitialOwnerSetupWindow_DataContextChanged;
    }

    private void InitialOwnerSetupWindow_DataContextChanged(
        object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is InitialOwnerSetupViewModel old)
            old.SetupCompleted -= ViewModel_SetupCompleted;
        if (e.NewValue is InitialOwnerSetupViewModel current)
            current.SetupCompleted += ViewModel_SetupCompleted;
    }

    private async void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        await SubmitAsync();
    }

    private async void PasswordConfirmationInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marking the key handled keeps Enter from also reaching other handlers, such as a
            // default button, and submitting twice.
            e.Handled = true;
            await SubmitAsync();
        }
    }

    private async Task SubmitAsync()
    {
        // With no view model bound, nothing is sent and the boxes keep their contents.
        if (ViewModel is null) return;
        try
        {
            await ViewModel.SubmitAsync(
                SetupCodeInput.Password,
                PasswordInput.Password,
                PasswordConfirmationInput.Password);
        }
        finally
        {
            // The finally block clears all three password boxes on success and on exceptions
            // alike, so secrets never stay in the controls; after a failure the user must type
            // them again.
            SetupCodeInput.Clear();
            PasswordInput.Clear();
            PasswordConfirmationInput.Clear();
        }
    }

    private void ViewModel_SetupCompleted(object? sender, EventArgs e)
    {
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
