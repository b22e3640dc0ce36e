/*
 * Drives the first-time commercial setup form. It collects an organization name and a first store
 * location name, then creates only the items the current onboarding state reports as missing. Each
 * successful gateway call replaces that state, so a retry after a partial failure skips the steps
 * already done. After creation it refreshes the session, auto-selects the location when exactly
 * one is offered, and requires a configured owner PIN before storing Result and raising Completed.
 * IsBusy blocks overlapping submits, and every failure ends as an ErrorMessage rather than an
 * exception.
 */
using System;
using System.Threading.Tasks;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class CommercialOnboardingViewModel : ObservableObject
{
    private readonly ICommercialOnboardingGateway _gateway;
    private readonly IClientAuthenticationService _authentication;
    /// <summary>
    /// Both PIN services are optional, but if either is null SubmitAsync stops at the PIN check and
    /// Completed is never raised.
    /// </summary>
    private readonly IOwnerPinService? _ownerPin;
    private readonly IOwnerPinDialogService? _pinDialog;

    public CommercialOnboardingViewModel(
        CommercialOnboardingState state,
        ICommercialOnboardingGateway gateway,
        IClientAuthenticationService authentication,
        IOwnerPinService? ownerPin = null,
        IOwnerPinDialogService? pinDialog = null)
    {
        _state = state;
        _gateway = gateway;
        _authentication = authentication;
        _ownerPin = ownerPin;
        _pinDialog = pinDialog;
        // Names are prefilled from the state, so reopening after a partial setup shows what was
        // already entered.
        _organizationName = state.OrganizationName ?? string.Empty;
        _storeLocationName = state.StoreLocationName ?? string.Empty;
    }

    public string Email => _state.Email;
    /// <summary>
    /// Shows the trial end date in local time when the state has one, and a fixed seven-day text
    /// otherwise.
    /// </summary>
    public string TrialText => _state.TrialEndsAtUtc is { } ends
        ? $"Пробный период до {ends.ToLocalTime().ToString("dd.MM.yyyy", System.Globalization.CultureInfo.CurrentCulture)} · 1 точка"
        : "Пробный период: 7 дней · 1 точка";

    public string OrganizationName
    {
        get => _organizationName;
        set => SetProperty(ref _organizationName, value);
    }

    public string StoreLocationName
    {
        get => _storeLocationName;
        set => SetProperty(ref _storeLocationName, value);
    }

    /// <summary>
    /// The lock flags follow the current state; Accept raises change notifications for them after
    /// each successful creation.
    /// </summary>
    public bool OrganizationLocked => _state.OrganizationCreated;
    public bool StoreLocationLocked => _state.StoreLocationCreated;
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
            // IsNotBusy is computed from IsBusy, so it is notified only when the value actually
            // changes.
            if (SetProperty(ref _isBusy, value)) OnPropertyChanged(nameof(IsNotBusy));
        }
    }

    public bool IsNotBusy => !IsBusy;
    public ClientAuthenticationResult? Result { get; private set; }
    public event EventHandler? Completed;
    private CommercialOnboardingState _state;
    private string _organizationName;
    private string _storeLocationName;
    private string? _errorMessage;
    private bool _isBusy;

    public async Task SubmitAsync()
    {
        if (IsBusy) return;
        IsBusy = true; ErrorMessage = null;
        try
        {
            // Both names are checked even when one was already created; the prefilled values
            // normally satisfy this on a retry.
            if (string.IsNullOrWhiteSpace(OrganizationName) || string.IsNullOrWhiteSpace(StoreLocationName)) { ErrorMessage = "Укажите название организации и первой точки."; return; }
            // Accept swaps in the returned state, so if the location step fails next, a retry will
            // not create the organization again.
            if (!_state.OrganizationCreated) { var result = await _gateway.CreateOrganizationAsync(OrganizationName.Trim()); if (!Accept(result, "Не удалось создать организацию.")) return; }
            if (!_state.StoreLocationCreated) { var result = await _gateway.CreateStoreLocationAsync(StoreLocationName.Trim()); if (!Accept(result, "Не удалось создать первую точку.")) return; }
            // Refreshes the session so it includes the newly created organization and location.
            var refreshed = await _authentication.RefreshAsync();
            if (refreshed.Status is not (ClientAuthenticationStatus.Authenticated or ClientAuthenticationStatus.LocationSelectionRequired))
            {
                ErrorMessage = "Не удалось обновить сессию после создания точки.";
                return;
            }
            // When Session is null, the null-conditional comparison is false and no location is
            // selected.
            if (refreshed.Status == ClientAuthenticationStatus.LocationSelectionRequired && refreshed.Session?.StoreLocations.Count == 1)
                refreshed = await _authentication.SelectLocationAsync(refreshed.Session.StoreLocations[0].Id);
            if (refreshed.Status != ClientAuthenticationStatus.Authenticated)
            {
                ErrorMessage = "Точка создана. Не удалось открыть её в текущей сессии — повторите вход.";
                return;
            }

            // This relies on short-circuit evaluation: the PIN dialog opens only when no PIN is
            // configured, and a dialog result of false stops completion.
            if (_ownerPin is null || _pinDialog is null
                || (!(await _ownerPin.GetStateAsync()).IsConfigured
                    && !await _pinDialog.ChangePinAsync()))
            {
                ErrorMessage = "Точка создана. Для завершения настройки задайте PIN владельца организации. Повторите продолжение настройки.";
                return;
            }
            // Reads the PIN state again to confirm the dialog actually saved it; when the PIN was
            // already set, this read simply repeats the earlier one.
            if (!(await _ownerPin.GetStateAsync()).IsConfigured)
            {
                ErrorMessage = "Не удалось подтвердить сохранение PIN. Повторите продолжение настройки.";
                return;
            }
            // Result is assigned before Completed fires, so handlers can read the refreshed
            // session.
            Result = refreshed;
            Completed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            ErrorMessage = "Не удалось завершить создание точки. Закройте окно и повторите попытку: уже созданные данные сохранятся.";
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Returns true only for Success with a non-null State. Every other outcome, including Success
    /// without a state, sets a status-specific message or the caller's fallback text.
    /// </summary>
    private bool Accept(CommercialOnboardingGatewayResult result, string fallback)
    {
        if (result.Status == CommercialOnboardingGatewayStatus.Success && result.State is not null)
        {
            _state = result.State;
            OnPropertyChanged(nameof(OrganizationLocked));
            OnPropertyChanged(nameof(StoreLocationLocked));
            OnPropertyChanged(nameof(TrialText));
            return true;
        }
        ErrorMessage = result.Status switch
        {
            CommercialOnboardingGatewayStatus.EmailNotVerified => "Сначала подтвердите электронную почту.",
            CommercialOnboardingGatewayStatus.InvalidName => "Проверьте введённое название.",
            CommercialOnboardingGatewayStatus.StateMismatch => "Состояние изменилось. Закройте окно и продолжите настройку снова.",
            CommercialOnboardingGatewayStatus.SessionExpired => "Сессия завершена. Войдите снова.",
            _ => fallback
        };
        return false;
    }
}
