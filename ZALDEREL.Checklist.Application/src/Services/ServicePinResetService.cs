/*
 * Resets the owner PIN in two steps on one instance: a service PIN is verified, then a new PIN is
 * accepted. AuthorizeResetAsync must succeed before ResetOwnerPinAsync; it sets
 * _isResetAuthorized, which the reset requires. Both steps refuse while any online session exists.
 * Service PIN failures are counted in the persisted security settings with their own lockout, and
 * all timestamps come from the injected TimeProvider.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class ServicePinResetService : IServicePinResetService
{
    /// <summary>
    /// Five failed service PIN checks lock further attempts for 60 seconds.
    /// </summary>
    public const int MaximumFailedAttempts = 5;
    public static readonly TimeSpan FailedAttemptsLockout = TimeSpan.FromSeconds(60);

    private readonly ISecuritySettingsRepository _repository;
    private readonly OwnerPinService _ownerPinService;
    private readonly TimeProvider _timeProvider;
    private readonly IOnlineSessionContext? _sessionContext;
    /// <summary>
    /// In-memory link between the two steps; it is cleared by a new authorization attempt, a
    /// completed reset and several failure paths.
    /// </summary>
    private bool _isResetAuthorized;

    public ServicePinResetService(
        ISecuritySettingsRepository repository,
        OwnerPinService ownerPinService,
        TimeProvider? timeProvider = null,
        IOnlineSessionContext? sessionContext = null)
    {
        _repository = repository;
        _ownerPinService = ownerPinService;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _sessionContext = sessionContext;
    }

    public async Task<OwnerPinState> GetStateAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _repository.GetAsync(cancellationToken);
        // The first argument reflects only whether security settings exist; the retry-after is the
        // remaining service PIN lockout, null when none is active.
        return new OwnerPinState(settings is not null, false, GetRetryAfter(settings));
    }

    public async Task<OwnerPinResult> AuthorizeResetAsync(string? servicePin, CancellationToken cancellationToken = default)
    {
        // Cleared up front so any failure below leaves the reset unauthorized.
        _isResetAuthorized = false;

        if (_sessionContext?.Session is not null)
        {
            return OwnerPinResult.Failure("Сброс PIN выполняется владельцем через учётную запись.");
        }

        if (!OwnerPinAccess.IsAllowed(_sessionContext))
            return OwnerPinResult.Failure("Настройка PIN доступна только после входа владельца.");

        var settings = await _repository.GetAsync(cancellationToken);
        if (settings is null)
            return OwnerPinResult.Failure("PIN владельца ещё не настроен.");

        var failure = await ResetExpiredLockoutAsync(settings, cancellationToken);
        if (failure is not null)
            return failure;

        if (!ServicePinVerifier.Matches(servicePin))
            return await RegisterFailedAttemptAsync(settings, cancellationToken);

        if (!OwnerPinAccess.IsAllowed(_sessionContext))
            return OwnerPinResult.Failure("Настройка PIN доступна только после входа владельца.");

        _isResetAuthorized = true;
        return OwnerPinResult.Success();
    }

    public async Task<OwnerPinResult> ResetOwnerPinAsync(string? newPin, string? confirmation, CancellationToken cancellationToken = default)
    {
        if (_sessionContext?.Session is not null)
        {
            return OwnerPinResult.Failure("Сброс PIN выполняется владельцем через учётную запись.");
        }

        if (!OwnerPinAccess.IsAllowed(_sessionContext))
        {
            _isResetAuthorized = false;
            return OwnerPinResult.Failure("Настройка PIN доступна только после входа владельца.");
        }

        if (!_isResetAuthorized)
            return OwnerPinResult.Failure("Сначала подтвердите право на сброс PIN.");

        // A validation failure keeps the authorization, so a corrected PIN can be submitted
        // without entering the service PIN again.
        var validationMessage = OwnerPinService.ValidateNewPinForReset(newPin, confirmation);
        if (validationMessage is not null)
            return OwnerPinResult.Failure(validationMessage);

        var settings = await _repository.GetAsync(cancellationToken);
        if (settings is null)
        {
            _isResetAuthorized = false;
            return OwnerPinResult.Failure("PIN владельца ещё не настроен.");
        }

        if (!OwnerPinAccess.IsAllowed(_sessionContext))
        {
            _isResetAuthorized = false;
            return OwnerPinResult.Failure("Настройка PIN доступна только после входа владельца.");
        }

        // A successful reset clears both the owner PIN and the service PIN counters and locks
        // before saving, then ends the authorization and starts an administrative session.
        OwnerPinService.ReplaceCredential(settings, newPin!, UtcNow.UtcDateTime);
        settings.FailedPinAttempts = 0;
        settings.LockedUntilUtc = null;
        settings.FailedServicePinAttempts = 0;
        settings.ServicePinLockedUntilUtc = null;
        await _repository.UpdateAsync(settings, cancellationToken);
        _isResetAuthorized = false;
        _ownerPinService.StartAdministrativeSessionAfterRecovery();
        return OwnerPinResult.Success();
    }

    private DateTimeOffset UtcNow => _timeProvider.GetUtcNow();

    /// <summary>
    /// Returns a failure while a lockout is still running. An expired lockout is cleared and saved,
    /// so the next five failures count from zero; null means attempts may proceed.
    /// </summary>
    private async Task<OwnerPinResult?> ResetExpiredLockoutAsync(SecuritySettings settings, CancellationToken cancellationToken)
    {
        var retryAfter = GetRetryAfter(settings);
        if (retryAfter.HasValue)
            return TooManyAttempts(retryAfter.Value);

        if (settings.ServicePinLockedUntilUtc.HasValue)
        {
            settings.FailedServicePinAttempts = 0;
            settings.ServicePinLockedUntilUtc = null;
            settings.UpdatedAtUtc = UtcNow.UtcDateTime;
            await _repository.UpdateAsync(settings, cancellationToken);
        }

        return null;
    }

    private async Task<OwnerPinResult> RegisterFailedAttemptAsync(SecuritySettings settings, CancellationToken cancellationToken)
    {
        // Service PIN failures use an independent lockout. They
        // never increment the owner PIN counter or clear its separate state.
        settings.FailedServicePinAttempts++;
        settings.UpdatedAtUtc = UtcNow.UtcDateTime;

        // Example: with four earlier failures this one makes five, so the lock is set to now plus
        // 60 seconds. Expired locks were cleared beforehand, so any lock seen below was set by
        // this attempt.
        if (settings.FailedServicePinAttempts >= MaximumFailedAttempts)
            settings.ServicePinLockedUntilUtc = UtcNow.Add(FailedAttemptsLockout).UtcDateTime;

        await _repository.UpdateAsync(settings, cancellationToken);

        return settings.ServicePinLockedUntilUtc.HasValue
            ? TooManyAttempts(FailedAttemptsLockout)
            : OwnerPinResult.Failure("Неверный сервисный PIN");
    }

    private TimeSpan? GetRetryAfter(SecuritySettings? settings)
    {
        if (settings?.ServicePinLockedUntilUtc is null)
            return null;

        // The stored value is treated as UTC whatever its Kind; locked until 12:01:00 at 12:00:30
        // gives 30 seconds, and a time already passed gives null.
        var retryAfter = new DateTimeOffset(
            DateTime.SpecifyKind(settings.ServicePinLockedUntilUtc.Value, DateTimeKind.Utc))
            - UtcNow;
        return retryAfter > TimeSpan.Zero ? retryAfter : null;
    }

    private static OwnerPinResult TooManyAttempts(TimeSpan retryAfter)
    {
        // Rounds up to whole seconds with a floor of 1, so 0.2 seconds shows as 1 and 59.4 as 60.
        var seconds = Math.Max(1, (int)Math.Ceiling(retryAfter.TotalSeconds));
        return OwnerPinResult.Failure($"Слишком много неверных попыток. Повторите через {seconds} секунд.", retryAfter);
    }
}
