/*
 * Takes the activation code that connects this device to a store, sends it to the device
 * authentication service and either raises ActivationCompleted or shows an error message. IsBusy
 * prevents a second submit while a request is running and is cleared in a finally block, so it
 * resets on success, failure and exception alike. The support service is optional: without it the
 * support command finishes at once and ShowSupport is false.
 */
using System.Windows.Input;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.ViewModels;

/// <summary>Collects the activation code that connects the store device.</summary>
public sealed class StoreDeviceActivationViewModel : ObservableObject
{
    private readonly IStoreDeviceAuthenticationService _deviceAuthentication;
    private readonly IClientSupportService? _support;
    private string _activationCode;
    private string? _errorMessage;
    private bool _isBusy;

    public StoreDeviceActivationViewModel(
        IStoreDeviceAuthenticationService deviceAuthentication,
        IClientSupportService? support = null)
    {
        _deviceAuthentication = deviceAuthentication;
        _support = support;
        // With no support service the null-conditional yields null, and the command falls back to
        // a completed task.
        SupportCommand = new AsyncRelayCommand(() => _support?.OpenAsync(Services.SupportEntryPoint.Onboarding) ?? Task.CompletedTask);
        _activationCode = string.Empty;
    }

    public ICommand SupportCommand { get; }
    public bool ShowSupport => _support?.IsVisible(Services.SupportEntryPoint.Onboarding) == true;

    public string ActivationCode
    {
        get => _activationCode;
        set => SetProperty(ref _activationCode, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    /// <summary>
    /// HasError is false for both null and empty messages; the setter above raises it only when the
    /// message actually changes.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsNotBusy));
            }
        }
    }

    public bool IsNotBusy => !IsBusy;

    public event EventHandler? ActivationCompleted;

    public async Task SubmitAsync()
    {
        if (IsBusy)
        {
            return;
        }

        // Blank or whitespace-only input is rejected before IsBusy is set, so no request is made.
        if (string.IsNullOrWhiteSpace(ActivationCode))
        {
            ErrorMessage = "Введите код подключения.";
            return;
        }

        IsBusy = true;
        // The previous error is cleared before the new attempt.
        ErrorMessage = null;
        try
        {
            // Surrounding spaces are removed, so " ABC " is sent as "ABC".
            var result = await _deviceAuthentication.ActivateAsync(ActivationCode.Trim());
            if (result.IsAuthenticated)
            {
                // After this return the finally block still resets IsBusy.
                ActivationCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }

            // A message from the result takes precedence; the status mapping is used only when
            // Message is null. Exceptions from ActivateAsync are not caught here and reach the
            // caller after IsBusy is reset.
            ErrorMessage = result.Message ?? result.Status switch
            {
                StoreDeviceStatus.InvalidActivationCode => "Код подключения недействителен или истёк.",
                StoreDeviceStatus.ServerUnavailable => "Сервер временно недоступен",
                StoreDeviceStatus.SecureStorageFailure => ProductTerminology.Current(
                    "Не удалось безопасно сохранить привязку магазина.",
                    "Не удалось безопасно сохранить привязку точки."),
                _ => ProductTerminology.Current("Не удалось подключить магазин.", "Не удалось подключить точку."),
            };
        }
        finally
        {
            IsBusy = false;
        }
    }
}
