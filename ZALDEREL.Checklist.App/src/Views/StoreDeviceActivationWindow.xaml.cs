/*
 * Device activation dialog that submits the code through the StoreDeviceActivationViewModel on its
 * DataContext, from either the Activate button or the Enter key. The outcome is reported in Result
 * alongside DialogResult: success comes from the model's ActivationCompleted event, the owner
 * login and owner registration buttons close with their own Result values, and Exit leaves it
 * Cancelled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.App.ViewModels;

namespace ZALDEREL.Checklist.App.Views;

public partial class StoreDeviceActivationWindow : Window
{
    public StoreDeviceActivationWindow()
    {
        InitializeComponent();
        DialogWorkArea.Fit(this);
        Loaded += (_, _) => ActivationCodeInput.Focus();
        DataContextChanged += OnDataContextChanged;
    }

    public StoreDeviceActivationDialogResult Result { get; private set; } =
        StoreDeviceActivationDialogResult.Cancelled;

    private StoreDeviceActivationViewModel? ViewModel =>
        DataContext as StoreDeviceActivationViewModel;

    private void OnDataContextChanged(
        object sender,
        DependencyPropertyChangedEventArgs e)
    {
        // The handler moves to each new view model, so only the current one can close the dialog.
        if (e.OldValue is StoreDeviceActivationViewModel oldViewModel)
            oldViewModel.ActivationCompleted -= OnActivationCompleted;

        if (e.NewValue is StoreDeviceActivationViewModel newViewModel)
            newViewModel.ActivationCompleted += OnActivationCompleted;
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        await SubmitAsync();
    }

    private async void ActivationCodeInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        // Marked handled so this Enter press does not also reach other handlers.
        e.Handled = true;
        await SubmitAsync();
    }

    /// <summary>
    /// With no view model this returns a completed task, so both callers simply await nothing.
    /// </summary>
    private Task SubmitAsync() => ViewModel?.SubmitAsync() ?? Task.CompletedTask;

    private void OnActivationCompleted(object? sender, EventArgs e)
    {
        Result = StoreDeviceActivationDialogResult.Activated;
        DialogResult = true;
    }

    private void OwnerLoginButton_Click(object sender, RoutedEventArgs e)
    {
        Result = StoreDeviceActivationDialogResult.OwnerLogin;
        DialogResult = true;
    }

    private void OwnerRegistrationButton_Click(object sender, RoutedEventArgs e)
    {
        Result = StoreDeviceActivationDialogResult.OwnerRegistration;
        DialogResult = true;
    }

    private void ExitButton_Click(object sender, RoutedEventArgs e)
    {
        Result = StoreDeviceActivationDialogResult.Cancelled;
        DialogResult = false;
    }
}
