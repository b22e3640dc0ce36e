/*
 * Runs the email verification step: it asks the security service to send a code, then confirms the
 * code the user types. VerificationCompleted is raised when the address is already verified or the
 * confirmation succeeds. Wording depends on ProductProfiles.Current.SelfServiceOnboarding. IsBusy
 * blocks overlapping calls and is always reset in finally, but service exceptions propagate to the
 * caller because neither method catches them.
 */
using System;
using System.Threading.Tasks;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.App.Commands;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class EmailVerificationViewModel : ObservableObject
{
    public EmailVerificationViewModel(IClientOwnerAccountSecurityService securityService, string email)
    {
        _securityService = securityService;
        _code = string.Empty;
        // A null email becomes an empty string, so the bound Email property is never null.
        Email = email ?? string.Empty;
    }

    public string Email { get; }

    public string Code
    {
        get => _code;
        set => SetProperty(ref _code, value);
    }

    public string? Message
    {
        get => _message;
        private set => SetProperty(ref _message, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(IsNotBusy));
        }
    }

    public bool IsNotBusy => !IsBusy;

    public event EventHandler? VerificationCompleted;
    private readonly IClientOwnerAccountSecurityService _securityService;
    private string _code;
    private string? _message;
    private string? _errorMessage;
    private bool _isBusy;

    public async Task RequestCodeAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        // Only a new request clears Message; ConfirmAsync leaves the earlier "code sent" text
        // visible.
        Message = null;

        try
        {
            var result = await _securityService.RequestEmailVerificationAsync();
            // If the address is already verified, no code is sent and the step completes
            // immediately.
            if (result.Status == ClientEmailVerificationRequestStatus.AlreadyVerified)
            {
                VerificationCompleted?.Invoke(this, EventArgs.Empty);
            }
            else if (result.Status == ClientEmailVerificationRequestStatus.Sent)
            {
                // The expiry time is shown in local time; without an expiry time, a generic sent
                // message is used.
                Message = result.ExpiresAtUtc is { } expiresAt
                    ? $"Код отправлен. Действует до {expiresAt.ToLocalTime():dd.MM.yyyy HH:mm}."
                    : ProductProfiles.Current.SelfServiceOnboarding
                        ? "Код подтверждения отправлен на вашу электронную почту."
                        : "Код подтверждения отправлен на ваш e-mail.";
            }
            else
            {
                // Every status other than AuthenticationFailed is reported as a send failure.
                ErrorMessage = result.Status == ClientEmailVerificationRequestStatus.AuthenticationFailed
                    ? "Сессия владельца завершена. Войдите снова."
                    : "Не удалось отправить письмо. Проверьте соединение и повторите позже.";
            }
        }
        finally { IsBusy = false; }
    }

    public async Task ConfirmAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // The code is passed exactly as typed, without trimming.
            var result = await _securityService.ConfirmEmailVerificationAsync(Code);
            if (result.Status is ClientEmailVerificationStatus.Verified or ClientEmailVerificationStatus.AlreadyVerified)
            {
                VerificationCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }

            // ServiceUnavailable is shown as too many wrong attempts, and statuses not listed here
            // fall back to a generic failure message.
            ErrorMessage = result.Status switch
            {
                ClientEmailVerificationStatus.ServiceUnavailable => "Слишком много неверных попыток. Получите новый код.",
                ClientEmailVerificationStatus.AuthenticationFailed => "Сессия владельца завершена. Войдите снова.",
                ClientEmailVerificationStatus.InvalidCode => "Код недействителен или истёк.",
                _ => ProductProfiles.Current.SelfServiceOnboarding
                    ? "Не удалось подтвердить электронную почту. Повторите позже."
                    : "Не удалось подтвердить e-mail. Повторите позже."
            };
        }
        finally { IsBusy = false; }
    }
}
