/*
 * Backs the owner sign-up form in one of two modes chosen by the current product profile. The
 * self-service mode creates an account keyed by e-mail and requires legal acceptance. The other
 * mode asks for an organization name and a login. Text and visibility properties switch labels and
 * fields by mode. SubmitAsync builds a registration input from the trimmed fields, then either
 * stores the result and raises RegistrationCompleted or maps the failure status to a message;
 * IsBusy blocks double submission.
 */
using System.Windows;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class OwnerRegistrationViewModel : ObservableObject
{
    private readonly IClientAuthenticationService _authenticationService;
    private string _organizationName;
    private string _login;
    private string _email;
    private string _ownerDisplayName;
    private bool _privacyPolicyAcknowledged;
    private bool _termsAccepted;
    private bool _marketingConsentAccepted;
    private string? _errorMessage;
    private bool _isBusy;

    public OwnerRegistrationViewModel(IClientAuthenticationService authenticationService)
    {
        _authenticationService = authenticationService;
        _organizationName = string.Empty;
        _login = string.Empty;
        _email = string.Empty;
        _ownerDisplayName = string.Empty;
    }

    public string OrganizationName
    {
        get => _organizationName;
        set => SetProperty(ref _organizationName, value);
    }

    public string Login
    {
        get => _login;
        set => SetProperty(ref _login, value);
    }

    public string Email
    {
        get => _email;
        set => SetProperty(ref _email, value);
    }

    public string OwnerDisplayName
    {
        get => _ownerDisplayName;
        set => SetProperty(ref _ownerDisplayName, value);
    }

    public bool PrivacyPolicyAcknowledged
    {
        get => _privacyPolicyAcknowledged;
        set
        {
            // CanSubmit depends on both legal checkboxes, so it is re-announced only when this
            // value actually changed.
            if (SetProperty(ref _privacyPolicyAcknowledged, value))
            {
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public bool TermsAccepted
    {
        get => _termsAccepted;
        set
        {
            if (SetProperty(ref _termsAccepted, value))
            {
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public bool MarketingConsentAccepted
    {
        get => _marketingConsentAccepted;
        set => SetProperty(ref _marketingConsentAccepted, value);
    }

    /// <summary>
    /// Read from the current profile on each access; the mode-dependent properties raise no change
    /// events of their own.
    /// </summary>
    public bool IsCommercial => ProductProfiles.Current.SelfServiceOnboarding;
    /// <summary>
    /// Collapsed removes an element from layout, so only the current mode's fields take up space.
    /// </summary>
    public Visibility CommercialVisibility => IsCommercial ? Visibility.Visible : Visibility.Collapsed;
    public Visibility LegacyVisibility => IsCommercial ? Visibility.Collapsed : Visibility.Visible;
    public string Title => IsCommercial ? "Начало работы" : "Регистрация владельца";
    public string Description => IsCommercial
        ? "Создайте аккаунт «Чекнул» и подтвердите почту. Первую точку можно добавить позже."
        : "Создайте отдельный аккаунт и организацию. Торговые точки можно добавить позже.";
    public string RegisterButtonText => IsCommercial ? "СОЗДАТЬ АККАУНТ" : "ЗАРЕГИСТРИРОВАТЬСЯ";
    public string EmailLabel => IsCommercial ? "Электронная почта" : "E-mail";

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
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(IsNotBusy));
                OnPropertyChanged(nameof(CanSubmit));
            }
        }
    }

    public bool IsNotBusy => !IsBusy;
    /// <summary>
    /// Outside self-service mode the checkboxes are ignored. In that mode both must be ticked; for
    /// example, terms ticked with privacy unticked gives false.
    /// </summary>
    public bool CanSubmit => IsNotBusy && (!IsCommercial || (PrivacyPolicyAcknowledged && TermsAccepted));

    public ClientAuthenticationResult? Result { get; private set; }
    public event EventHandler? RegistrationCompleted;

    public async Task SubmitAsync(string password, string passwordConfirmation)
    {
        // A submission that is already running is ignored without a message.
        if (IsBusy)
        {
            return;
        }

        // IsBusy is false at this point, so this branch is reached only in self-service mode with
        // a legal document not accepted.
        if (!CanSubmit)
        {
            ErrorMessage = "Примите оферту и подтвердите ознакомление с Политикой обработки персональных данных.";
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // In self-service mode the organization name is sent empty and the e-mail doubles as
            // the login. Passwords are passed untrimmed. The profile id and display name are sent
            // only in that mode, and each acceptance flag is true only when the mode is active and
            // its box is ticked.
            var result = await _authenticationService.RegisterOwnerAsync(new ClientOwnerRegistrationInput(
                IsCommercial ? string.Empty : OrganizationName.Trim(),
                IsCommercial ? Email.Trim() : Login.Trim(),
                Email.Trim(),
                password,
                passwordConfirmation,
                IsCommercial ? ProductProfiles.Current.Id : null,
                IsCommercial ? OwnerDisplayName.Trim() : null,
                false,
                IsCommercial && TermsAccepted,
                false,
                IsCommercial && PrivacyPolicyAcknowledged));
            if (result.Succeeded && result.Session is not null)
            {
                // A commercial account created without an organization is reported as
                // PendingEmailVerification, which leads to onboarding; every other success is
                // Authenticated.
                Result = new ClientAuthenticationResult(
                    IsCommercial && !result.Session.OrganizationId.HasValue
                        ? ClientAuthenticationStatus.PendingEmailVerification
                        : ClientAuthenticationStatus.Authenticated,
                    result.Session);
                // Result is assigned before the event is raised, so handlers can read it.
                RegistrationCompleted?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Any status not listed here gets the generic retry message.
            ErrorMessage = result.Status switch
            {
                ClientOwnerRegistrationStatus.InvalidOrganizationName => "Введите название организации.",
                ClientOwnerRegistrationStatus.InvalidLogin => "Введите логин.",
                ClientOwnerRegistrationStatus.LegalDocumentsChanged => "Версии документов на сервере и в приложении различаются. Обновите приложение или обратитесь в поддержку.",
                ClientOwnerRegistrationStatus.InvalidEmail => IsCommercial ? "Введите корректный адрес электронной почты." : "Введите корректный e-mail.",
                ClientOwnerRegistrationStatus.PasswordMismatch => "Пароли не совпадают.",
                ClientOwnerRegistrationStatus.InvalidPassword => "Пароль должен содержать от 12 до 128 символов.",
                ClientOwnerRegistrationStatus.DuplicateLogin => "Этот логин уже занят.",
                ClientOwnerRegistrationStatus.DuplicateEmail => IsCommercial ? "Эта электронная почта уже используется." : "Этот e-mail уже используется.",
                ClientOwnerRegistrationStatus.DuplicateAccount => IsCommercial ? "Логин или электронная почта уже используется." : "Логин или e-mail уже используется.",
                ClientOwnerRegistrationStatus.RegistrationDisabled => "Регистрация владельцев сейчас недоступна.",
                ClientOwnerRegistrationStatus.SecureStorageFailure => "Не удалось безопасно сохранить сессию.",
                ClientOwnerRegistrationStatus.LegalAcceptanceRequired => "Примите оферту и подтвердите ознакомление с Политикой обработки персональных данных.",
                _ => "Не удалось завершить регистрацию. Повторите попытку."
            };
        }
        finally
        {
            // Runs after success, after failure, and after an exception from the service; the
            // exception is not caught here and reaches the caller.
            IsBusy = false;
        }
    }
}
