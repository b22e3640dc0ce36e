/*
 * Creates the first owner account from a one-time setup code, an organization, a store location, a
 * login and a password, and then signs in with the same credentials. The fields are checked
 * locally first, and the first failing check sets ErrorMessage and stops. Once all checks pass,
 * the setup service is called; any status other than Created becomes a message. After a successful
 * creation, the login result is stored in Result, and SetupCompleted is raised only for an
 * authenticated result or one that needs a location chosen. The code and passwords arrive as
 * arguments and are never stored on the object.
 */
using System.Threading;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class InitialOwnerSetupViewModel : ObservableObject
{
    /// <summary>
    /// Both bounds are inclusive and are measured on the password exactly as typed, including
    /// spaces. An 11-character password is rejected; 12 and 128 are accepted.
    /// </summary>
    private const int MinimumPasswordLength = 12;
    private const int MaximumPasswordLength = 128;

    private readonly IInitialOwnerSetupService _setupService;
    private readonly IClientAuthenticationService _authenticationService;
    private string _organizationName;
    private string _storeLocationName;
    private string _login;
    private string? _errorMessage;
    private bool _isBusy;

    public InitialOwnerSetupViewModel(
        IInitialOwnerSetupService setupService,
        IClientAuthenticationService authenticationService)
    {
        _setupService = setupService;
        _authenticationService = authenticationService;
        _organizationName = "ZALDEREL";
        _storeLocationName = "ZALDEREL Новороссийск";
        _login = string.Empty;
    }

    public string OrganizationName
    {
        get => _organizationName;
        set => this.SetProperty(ref _organizationName, value);
    }

    public string StoreLocationName
    {
        get => _storeLocationName;
        set => this.SetProperty(ref _storeLocationName, value);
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

    public ClientAuthenticationResult? Result { get; private set; }

    public event EventHandler? SetupCompleted;

    public async Task SubmitAsync(string setupCode, string password, string passwordConfirmation)
    {
        // A second submission while one is running is ignored without a message.
        if (IsBusy)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(setupCode))
        {
            ErrorMessage = "Введите одноразовый код первоначальной настройки.";
            return;
        }

        if (string.IsNullOrWhiteSpace(OrganizationName)
            || string.IsNullOrWhiteSpace(StoreLocationName)
            || string.IsNullOrWhiteSpace(Login))
        {
            ErrorMessage = "Заполните организацию, торговую точку и логин.";
            return;
        }

        if (password.Length is < MinimumPasswordLength or > MaximumPasswordLength)
        {
            ErrorMessage = $"Пароль должен содержать от {MinimumPasswordLength} до {MaximumPasswordLength} символов.";
            return;
        }

        // The comparison is ordinal, so the two entries must match character for character,
        // including case.
        if (!string.Equals(password, passwordConfirmation, StringComparison.Ordinal))
        {
            ErrorMessage = "Пароли не совпадают.";
            return;
        }

        // The old error stays on screen through failed local checks and is cleared only once a
        // request is about to be sent.
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Text fields are trimmed, but the password is sent unchanged, matching the length
            // check above. The call cannot be cancelled from here.
            var setup = await _setupService.CreateAsync(
                setupCode,
                OrganizationName.Trim(),
                StoreLocationName.Trim(),
                Login.Trim(),
                password,
                CancellationToken.None);

            if (setup.Status != InitialOwnerSetupCreationStatus.Created)
            {
                // Any status not listed here, including ones added later, shows the
                // server-unavailable message.
                ErrorMessage = setup.Status switch
                {
                    InitialOwnerSetupCreationStatus.InvalidCode =>
                        "Неверный или недействительный код первоначальной настройки.",
                    InitialOwnerSetupCreationStatus.Busy =>
                        "Владелец уже настроен. Используйте обычный вход.",
                    InitialOwnerSetupCreationStatus.Rejected =>
                        "Проверьте введённые значения и повторите попытку.",
                    _ => "Сервер временно недоступен.",
                };
                return;
            }

            var result = await _authenticationService.LoginAsync(Login.Trim(), password);
            Result = result;
            // Result is stored whatever the status. A required location choice counts as done, and any other
            // status keeps the window open with a message.
            if (result.Status is ClientAuthenticationStatus.Authenticated or ClientAuthenticationStatus.LocationSelectionRequired)
            {
                SetupCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }

            // At this point the owner already exists, so the message sends the user to the
            // ordinary login instead of asking them to repeat setup.
            ErrorMessage = "Владелец создан, но автоматический вход не выполнен. "
                + "Закройте окно и войдите с новым логином и паролем.";
        }
        finally
        {
            // The finally block clears the busy state even if a service call throws. The exception
            // still reaches the caller.
            IsBusy = false;
        }
    }
}
