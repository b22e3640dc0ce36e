/*
 * Signs an owner in with a login and password and hands the outcome to whoever listens for
 * AuthenticationCompleted. A missing login or an empty password produces a message without calling
 * the service. Otherwise the service result is stored in Result before any event fires. Five
 * statuses count as finished, and the listener reads Result to decide what comes next; every other
 * status becomes a message on screen. The prompt, label and empty-input texts switch between email
 * and login wording according to ProductProfiles.Current.SelfServiceOnboarding.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class LoginViewModel : ObservableObject
{
    private readonly IClientAuthenticationService _authenticationService;
    private string _login;
    private string? _errorMessage;
    private bool _isBusy;

    public LoginViewModel(IClientAuthenticationService authenticationService)
    {
        _authenticationService = authenticationService;
        _login = string.Empty;
    }

    public string Login
    {
        get => _login;
        set => this.SetProperty(ref _login, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set => this.SetProperty(ref _errorMessage, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // IsNotBusy is notified only when IsBusy actually changes value.
            if (this.SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsNotBusy));
            }
        }
    }

    public bool IsNotBusy => !IsBusy;

    public string Prompt => ProductProfiles.Current.SelfServiceOnboarding
        ? "Введите электронную почту и пароль владельца"
        : "Введите логин и пароль владельца";

    public string LoginLabel => ProductProfiles.Current.SelfServiceOnboarding
        ? "Электронная почта"
        : "Логин";

    public ClientAuthenticationResult? Result { get; private set; }

    public event EventHandler? AuthenticationCompleted;

    public async Task SubmitAsync(string password)
    {
        // A second submission while one is running is ignored without a message.
        if (IsBusy)
        {
            return;
        }

        // The login must contain a non-whitespace character, but the password only has to be
        // non-empty, so a password of spaces is sent.
        if (string.IsNullOrWhiteSpace(Login) || string.IsNullOrEmpty(password))
        {
            ErrorMessage = ProductProfiles.Current.SelfServiceOnboarding
                ? "Введите электронную почту и пароль."
                : "Введите логин и пароль.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var result = await _authenticationService.LoginAsync(Login.Trim(), password);
            Result = result;

            // Pending email verification, a required location choice, an administrator without a
            // store, and no available locations all end the login step. They are not errors, and
            // the listener tells them apart through Result.
            if (result.Status is ClientAuthenticationStatus.Authenticated
                or ClientAuthenticationStatus.PendingEmailVerification
                or ClientAuthenticationStatus.LocationSelectionRequired
                or ClientAuthenticationStatus.PlatformAdministratorWithoutStore
                or ClientAuthenticationStatus.NoAvailableStoreLocations)
            {
                AuthenticationCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Statuses not listed here get the generic retry message.
            ErrorMessage = result.Status switch
            {
                ClientAuthenticationStatus.InvalidCredentials => "Неверные учётные данные",
                ClientAuthenticationStatus.ServerUnavailable => "Сервер временно недоступен",
                ClientAuthenticationStatus.IncompatibleProtocol => "Версия сервера несовместима с приложением.",
                ClientAuthenticationStatus.SecureStorageFailure => "Не удалось безопасно сохранить сессию.",
                _ => "Не удалось выполнить вход. Повторите попытку.",
            };
        }
        finally
        {
            // The finally block clears the busy state even if the service throws. The exception
            // still reaches the caller.
            IsBusy = false;
        }
    }
}
