/*
 * Drives a two-step password recovery. RequestCodeAsync sends the e-mail to the security service
 * and, unless the service reports an invalid address or a communication failure, marks the code as
 * requested. ResetPasswordAsync then sends the e-mail, code and both passwords, raising
 * PasswordResetCompleted on success or setting an error text for the returned status. IsBusy makes
 * either call return at once while another call is running. RequestAnotherCode returns to the
 * first step.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class PasswordRecoveryViewModel : ObservableObject
{
    private readonly IClientOwnerAccountSecurityService securityService;
    private string email;
    private string code;
    private string? message;
    private string? errorMessage;
    private bool isCodeRequested;
    private bool isBusy;

    public PasswordRecoveryViewModel(IClientOwnerAccountSecurityService securityService)
    {
        this.securityService = securityService;
        email = string.Empty;
        code = string.Empty;
    }

    public string Email
    {
        get => email;
        set => SetProperty(ref email, value);
    }

    public string Code
    {
        get => code;
        set => SetProperty(ref code, value);
    }

    public string? Message
    {
        get => message;
        private set => SetProperty(ref message, value);
    }

    public string? ErrorMessage
    {
        get => errorMessage;
        private set => SetProperty(ref errorMessage, value);
    }

    public bool IsCodeRequested
    {
        get => isCodeRequested;
        private set
        {
            if (SetProperty(ref isCodeRequested, value))
            {
                OnPropertyChanged(nameof(CanRequestCode));
            }
        }
    }

    /// <summary>
    /// Requesting a code stays available until a code has been requested.
    /// </summary>
    public bool CanRequestCode => !IsCodeRequested;

    public bool IsBusy
    {
        get => isBusy;
        private set
        {
            if (SetProperty(ref isBusy, value))
            {
                OnPropertyChanged(nameof(IsNotBusy));
            }
        }
    }

    public bool IsNotBusy => !IsBusy;

    public event EventHandler? PasswordResetCompleted;

    public async Task RequestCodeAsync()
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        Message = null;
        try
        {
            var result = await securityService.RequestPasswordRecoveryAsync(Email);
            // Every status other than the two error statuses counts as success. The code step
            // opens and the service's own message is shown, or a fixed fallback text when the
            // service gives none.
            if (result.Status == ClientPasswordRecoveryRequestStatus.InvalidEmail)
            {
                ErrorMessage = "Введите корректный e-mail.";
            }
            else if (result.Status == ClientPasswordRecoveryRequestStatus.CommunicationFailed)
            {
                ErrorMessage = "Сервис временно недоступен. Повторите позже.";
            }
            else
            {
                IsCodeRequested = true;
                Message = result.Message
                    ?? "Если аккаунт с таким e-mail существует, инструкции отправлены.";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The passwords are passed in rather than held as properties, while the e-mail and code come
    /// from the bound properties. Unlike RequestCodeAsync, this call leaves Message unchanged.
    /// </summary>
    public async Task ResetPasswordAsync(
        string password,
        string passwordConfirmation)
    {
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var result = await securityService.ResetPasswordAsync(
                Email,
                Code,
                password,
                passwordConfirmation);
            if (result.Status == ClientPasswordResetStatus.PasswordUpdated)
            {
                // On success no error text is set; listeners learn of the reset only through this
                // event.
                PasswordResetCompleted?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                // Each listed failure status maps to its own text. Any status not listed falls
                // back to a general retry message.
                ErrorMessage = result.Status switch
                {
                    ClientPasswordResetStatus.InvalidRequest =>
                        "Введите корректный e-mail.",
                    ClientPasswordResetStatus.PasswordMismatch =>
                        "Пароли не совпадают.",
                    ClientPasswordResetStatus.InvalidPassword =>
                        "Пароль должен содержать от 12 до 128 символов.",
                    ClientPasswordResetStatus.ServiceUnavailable =>
                        "Слишком много неверных попыток. Запросите новый код.",
                    ClientPasswordResetStatus.InvalidOrExpiredCode =>
                        "Код недействителен или истёк.",
                    _ => "Не удалось изменить пароль. Повторите позже."
                };
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Clears the entered code and both messages but keeps the e-mail, so a new request can go to
    /// the same address.
    /// </summary>
    public void RequestAnotherCode()
    {
        IsCodeRequested = false;
        Code = string.Empty;
        Message = null;
        ErrorMessage = null;
    }
}
