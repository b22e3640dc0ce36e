/*
 * Guards administrative actions behind an owner PIN and keeps a short administrative session open
 * after a correct entry. Each public call picks one of three paths from the current session. A
 * signed-in owner is checked online through the organization gateway. A store device uses a cached
 * organization verifier, fetched from the gateway when missing. Any other case uses the locally
 * stored hash in the security settings repository. Successful unlocks start the session and tie it
 * to the session's organization, device, user and location scope. A scope change, a verifier
 * replacement or the five-minute idle timeout ends the session.
 */
using System.Security.Cryptography;
using System.Text;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class OwnerPinService : IOwnerPinService
{
    public const int MinimumPinLength = 4;
    public const int MaximumPinLength = 8;
    public const int MaximumFailedAttempts = 5;
    /// <summary>
    /// Iteration count for newly derived local hashes. Stored settings keep their own count, and
    /// verification uses that stored count.
    /// </summary>
    public const int Pbkdf2Iterations = 600_000;

    public static readonly TimeSpan FailedAttemptsLockout = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan AdministrativeSessionTimeout = TimeSpan.FromMinutes(5);

    private const int SaltSize = 16;
    private const int HashSize = 32;
    private const string HashAlgorithm = "PBKDF2-SHA256";

    private readonly ISecuritySettingsRepository _repository;
    private readonly TimeProvider _timeProvider;
    private readonly IOnlineSessionContext? _sessionContext;
    private readonly IOrganizationOwnerPinGateway? _organizationGateway;
    private readonly ISecureOrganizationOwnerPinVerifierStore? _verifierStore;
    /// <summary>
    /// Time of the last unlock or recorded activity. Null means locked, and the timeout is measured
    /// from here.
    /// </summary>
    private DateTimeOffset? _lastAdministrativeActivityUtc;
    /// <summary>
    /// Scope captured when the administrative session started. The session is valid only while it
    /// equals the current scope.
    /// </summary>
    private (Guid? Organization, Guid? Device, Guid? User, Guid? Location)? _sessionScope;
    /// <summary>
    /// Last scope seen by the SessionChanged handler, so that change events that leave the scope
    /// equal are ignored.
    /// </summary>
    private (Guid? Organization, Guid? Device, Guid? User, Guid? Location)? _observedScope;
    /// <summary>
    /// Bumped on every observed scope change. UnlockAsync compares it before and after its awaits,
    /// so a change that returns to the same scope is still caught.
    /// </summary>
    private long _scopeVersion;

    public OwnerPinService(
        ISecuritySettingsRepository repository,
        TimeProvider? timeProvider = null,
        IOnlineSessionContext? sessionContext = null,
        IOrganizationOwnerPinGateway? organizationGateway = null,
        ISecureOrganizationOwnerPinVerifierStore? verifierStore = null)
    {
        _repository = repository;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _sessionContext = sessionContext;
        _organizationGateway = organizationGateway;
        _verifierStore = verifierStore;
        // Seed the observed scope so the first SessionChanged event is compared against the scope
        // at construction.
        _observedScope = CurrentScope;
        if (_sessionContext is not null)
        {
            // Any real scope change invalidates an open administrative session right away, instead
            // of waiting for the next scope comparison.
            _sessionContext.SessionChanged += (_, _) =>
            {
                var current = CurrentScope;
                if (_observedScope != current)
                {
                    _observedScope = current;
                    Interlocked.Increment(ref _scopeVersion);
                    Lock();
                }
            };
        }
    }

    /// <summary>
    /// Reading this property can lock the service as a side effect when the timeout has passed.
    /// </summary>
    public bool IsAdministrativeSessionUnlocked
    {
        get
        {
            // Nullable tuple equality treats two nulls as equal, so without a session context both
            // scopes are null and the session stays valid.
            if (!_lastAdministrativeActivityUtc.HasValue
                || _sessionScope != CurrentScope)
            {
                return false;
            }

            // Example: activity at T and a read at T plus 4:59 returns true. At exactly T plus
            // 5:00 the difference is not less than the timeout, so the service locks.
            if (UtcNow - _lastAdministrativeActivityUtc.Value < AdministrativeSessionTimeout)
            {
                return true;
            }

            Lock();
            return false;
        }
    }

    public async Task<OwnerPinState> GetStateAsync(
        CancellationToken cancellationToken = default)
    {
        // The owner path reports configuration from gateway metadata and never reports a retry
        // delay.
        if (IsAuthenticatedOwner && _organizationGateway is not null)
        {
            var metadata = await _organizationGateway.GetMetadataAsync(
                cancellationToken);
            return new OwnerPinState(
                metadata.Metadata?.IsConfigured == true,
                IsAdministrativeSessionUnlocked,
                null);
        }

        if (IsStoreDevice && _verifierStore is not null)
        {
            var verifier = await CurrentVerifierAsync(
                cancellationToken);
            // A missing or mismatched cached verifier triggers one gateway fetch, then the store
            // is read again.
            if (verifier is null)
            {
                await RefreshOrganizationVerifierAsync(cancellationToken);
                verifier = await CurrentVerifierAsync(cancellationToken);
            }

            if (verifier is not null)
            {
                return new OwnerPinState(
                    IsConfigured: true,
                    IsAdministrativeSessionUnlocked,
                    RetryAfter(verifier.LockedUntilUtc));
            }

            // A verifier is stored but CurrentVerifierAsync returned null, for example because it
            // belongs to another organization or device. The PIN is reported as configured but the
            // session as locked.
            if (await _verifierStore.HasStoredVerifierAsync(
                cancellationToken))
            {
                return new OwnerPinState(
                    IsConfigured: true,
                    IsAdministrativeSessionUnlocked: false,
                    RetryAfter: null);
            }
        }

        // Fallback for sessions with no owner or store-device path, including a store device with
        // nothing stored at all.
        var settings = await _repository.GetAsync(cancellationToken);
        return new OwnerPinState(
            settings is not null,
            IsAdministrativeSessionUnlocked,
            GetRetryAfter(settings));
    }

    public async Task<OwnerPinResult> CreatePinAsync(
        string pin,
        string confirmation,
        CancellationToken cancellationToken = default)
    {
        if (IsAuthenticatedOwner && _organizationGateway is not null)
        {
            return await SetOrganizationPinAsync(
                pin,
                confirmation,
                cancellationToken);
        }

        // Access is checked before and again after the repository await. The session may change
        // while the read is pending.
        if (!OwnerPinAccess.IsAllowed(_sessionContext))
        {
            return OwnerPinResult.Failure(
                "Настройка PIN доступна только после входа владельца.");
        }

        var validationError = ValidateNewPin(pin, confirmation);
        if (validationError is not null)
        {
            return OwnerPinResult.Failure(validationError);
        }

        // Creation refuses to overwrite an existing credential. Changes go through ChangePinAsync
        // instead.
        var existing = await _repository.GetAsync(cancellationToken);
        if (existing is not null)
        {
            return OwnerPinResult.Failure("PIN владельца уже настроен.");
        }

        if (!OwnerPinAccess.IsAllowed(_sessionContext))
        {
            return OwnerPinResult.Failure(
                "Настройка PIN доступна только после входа владельца.");
        }

        var now = UtcNow.UtcDateTime;
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = DeriveHash(pin, salt, Pbkdf2Iterations);
        var settings = new SecuritySettings
        {
            Id = Guid.NewGuid(),
            PinHash = hash,
            PinSalt = salt,
            PinIterations = Pbkdf2Iterations,
            PinHashAlgorithm = HashAlgorithm,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };

        // Creating the PIN counts as proving it, so an administrative session starts immediately.
        await _repository.AddAsync(settings, cancellationToken);
        StartAdministrativeSession();
        return OwnerPinResult.Success();
    }

    public async Task<OwnerPinResult> UnlockAsync(
        string pin,
        CancellationToken cancellationToken = default)
    {
        // Scope and version are captured before any await. The result of the unlock is discarded
        // if either moved while verification ran.
        var scope = CurrentScope;
        var version = Volatile.Read(ref _scopeVersion);
        var result = await UnlockCoreAsync(pin, cancellationToken);
        // Comparing the version as well as the scope catches a switch away and back, which leaves
        // the scope equal.
        if (scope != CurrentScope
            || version != Volatile.Read(ref _scopeVersion))
        {
            Lock();
            return OwnerPinResult.Failure(
                "Привязка или сессия изменились. Введите PIN заново.");
        }

        return result;
    }

    private async Task<OwnerPinResult> UnlockCoreAsync(
        string pin,
        CancellationToken cancellationToken)
    {
        if (IsAuthenticatedOwner && _organizationGateway is not null)
        {
            var result = await _organizationGateway.VerifyAsync(
                pin,
                cancellationToken);
            if (result.Status == OrganizationOwnerPinGatewayStatus.Success)
            {
                StartAdministrativeSession();
                return OwnerPinResult.Success();
            }

            if (result.Status == OrganizationOwnerPinGatewayStatus.InvalidPin)
            {
                return OwnerPinResult.Failure("Неверный PIN");
            }

            if (result.Status == OrganizationOwnerPinGatewayStatus.Locked)
            {
                return TooManyAttempts(FailedAttemptsLockout);
            }

            // Any other gateway status, such as unavailable, fails without falling back to offline
            // checks on the owner path.
            return OwnerPinResult.Failure(
                "Не удалось проверить PIN организации.");
        }

        if (IsStoreDevice && _verifierStore is not null)
        {
            var verifier = await CurrentVerifierAsync(cancellationToken);
            if (verifier is null)
            {
                // Same fetch-then-reread step as in GetStateAsync, so an unlock can succeed right
                // after the organization sets its PIN.
                await RefreshOrganizationVerifierAsync(cancellationToken);
                verifier = await CurrentVerifierAsync(cancellationToken);
            }

            if (verifier is not null)
            {
                return await UnlockOrganizationPinAsync(
                    pin,
                    verifier,
                    cancellationToken);
            }

            if (await _verifierStore.HasStoredVerifierAsync(cancellationToken))
            {
                return OwnerPinResult.Failure(
                    "Не удалось прочитать PIN организации. "
                    + "Подключите интернет для обновления.");
            }
        }

        var settings = await _repository.GetAsync(cancellationToken);
        if (settings is null)
        {
            return OwnerPinResult.Failure(
                "PIN владельца ещё не настроен.");
        }

        // Either returns an early lockout result or clears an expired lock before this attempt is
        // counted.
        var lockoutResult = await ResetExpiredLockoutAsync(settings, cancellationToken);
        if (lockoutResult is not null)
        {
            return lockoutResult;
        }

        // A PIN matching ServicePinVerifier is counted as a failed owner attempt even before the
        // hash is checked. ValidateNewPin also keeps such a PIN from ever being stored.
        var servicePinMatches = ServicePinVerifier.Matches(pin);
        // A malformed stored credential is also counted as a failed attempt, so it cannot unlock
        // and still moves toward the lockout.
        if (servicePinMatches || !IsValidStoredCredential(settings) || !VerifyPin(pin, settings))
        {
            return await RegisterFailedAttemptAsync(settings, cancellationToken);
        }

        // A correct PIN clears any failure count below the limit, so misses do not carry over past
        // a success.
        settings.FailedPinAttempts = 0;
        settings.LockedUntilUtc = null;
        settings.UpdatedAtUtc = UtcNow.UtcDateTime;
        await _repository.UpdateAsync(settings, cancellationToken);

        StartAdministrativeSession();
        return OwnerPinResult.Success();
    }

    public async Task<OwnerPinResult> ChangePinAsync(
        string currentPin,
        string newPin,
        string confirmation,
        CancellationToken cancellationToken = default)
    {
        if (IsAuthenticatedOwner && _organizationGateway is not null)
        {
            return await SetOrganizationPinAsync(
                newPin,
                confirmation,
                cancellationToken);
        }

        if (!OwnerPinAccess.IsAllowed(_sessionContext))
        {
            return OwnerPinResult.Failure(
                "Настройка PIN доступна только после входа владельца.");
        }

        // Without a session context, a change also requires an administrative session that is
        // still open. With a context, verifying the current PIN below is enough.
        if (_sessionContext is null && !IsAdministrativeSessionUnlocked)
        {
            return OwnerPinResult.Failure(
                "Административная сессия завершена. Войдите снова.");
        }

        var validationError = ValidateNewPin(newPin, confirmation);
        if (validationError is not null)
        {
            return OwnerPinResult.Failure(validationError);
        }

        var settings = await _repository.GetAsync(cancellationToken);
        if (settings is null)
        {
            return OwnerPinResult.Failure(
                "PIN владельца ещё не настроен.");
        }

        var lockoutResult = await ResetExpiredLockoutAsync(
            settings,
            cancellationToken);
        if (lockoutResult is not null)
        {
            return lockoutResult;
        }

        if (!IsValidStoredCredential(settings)
            || !VerifyPin(currentPin, settings))
        {
            return await RegisterFailedAttemptAsync(
                settings,
                cancellationToken);
        }

        // Access is checked again after the awaits, just before the credential is overwritten.
        if (!OwnerPinAccess.IsAllowed(_sessionContext))
        {
            return OwnerPinResult.Failure(
                "Настройка PIN доступна только после входа владельца.");
        }

        ReplaceCredential(
            settings,
            newPin,
            UtcNow.UtcDateTime);
        // ReplaceCredential sets the new hash but not the counters, so they are cleared here
        // before the single update.
        settings.FailedPinAttempts = 0;
        settings.LockedUntilUtc = null;
        await _repository.UpdateAsync(settings, cancellationToken);

        // A successful change also opens or renews the administrative session.
        StartAdministrativeSession();
        return OwnerPinResult.Success();
    }

    public void RecordAdministrativeActivity()
    {
        // Activity only extends a session that is still open. An expired or wrong-scope session
        // cannot be renewed here.
        if (IsAdministrativeSessionUnlocked)
        {
            _lastAdministrativeActivityUtc = UtcNow;
        }
    }

    public void Lock()
    {
        _lastAdministrativeActivityUtc = null;
        _sessionScope = null;
    }

    private DateTimeOffset UtcNow => _timeProvider.GetUtcNow();

    private (Guid? Organization, Guid? Device, Guid? User, Guid? Location)? CurrentScope
    {
        get
        {
            // Null when there is no context or no session. Otherwise the four identifiers define
            // what an administrative session is tied to.
            var session = _sessionContext?.Session;
            return session is null
                ? null
                : (
                    session.OrganizationId,
                    session.StoreDeviceId,
                    session.UserAccountId,
                    session.SelectedStoreLocationId);
        }
    }

    private void StartAdministrativeSession()
    {
        _sessionScope = CurrentScope;
        _lastAdministrativeActivityUtc = UtcNow;
    }

    /// <summary>
    /// Gives internal callers a way to open the session without going through a PIN check.
    /// </summary>
    internal void StartAdministrativeSessionAfterRecovery()
    {
        StartAdministrativeSession();
    }

    public async Task<bool> RefreshOrganizationVerifierAsync(
        CancellationToken cancellationToken = default)
    {
        // Returns true when nothing applies, so true means no refresh failure rather than that a
        // verifier was saved.
        if (!IsStoreDevice
            || _organizationGateway is null
            || _verifierStore is null)
        {
            return true;
        }

        // The IsStoreDevice check above ensures that the session and its StoreDeviceId are not
        // null.
        var session = _sessionContext!.Session!;
        var read = await _organizationGateway.GetVerifierAsync(
            session.StoreDeviceId!.Value,
            cancellationToken);
        if (read.Status ==
                OrganizationOwnerPinGatewayStatus.NotConfigured)
        {
            return true;
        }

        if (read.Status != OrganizationOwnerPinGatewayStatus.Success)
        {
            return false;
        }

        if (read.Verifier is null)
        {
            // A successful read without a verifier counts as success only when nothing matching is
            // cached either.
            return await CurrentVerifierAsync(cancellationToken) is null;
        }

        var next = read.Verifier;
        // A fetched verifier is rejected if it is for another organization or device, has version
        // 0 or below, has a hash that is not 32 bytes, a salt under 16 bytes, or fewer than
        // 100,000 iterations.
        if (next.OrganizationId != session.OrganizationId
            || next.StoreDeviceId != session.StoreDeviceId
            || next.Version < 1
            || next.Hash.Length != HashSize
            || next.Salt.Length < SaltSize
            || next.Iterations < 100_000)
        {
            return false;
        }

        var current = await CurrentVerifierAsync(cancellationToken);
        // Only a strictly newer version replaces the cache. Saving it ends any open session, so it
        // cannot outlive the PIN it was opened with.
        if (current is null || next.Version > current.Version)
        {
            await _verifierStore.SaveAsync(next, cancellationToken);
            Lock();
        }

        return true;
    }

    private bool IsAuthenticatedOwner =>
        _sessionContext?.Session is { PrincipalType: RuntimePrincipalType.UserAccount, EmployeeRole: Domain.Enums.EmployeeRole.Owner };

    private bool IsStoreDevice =>
        _sessionContext?.Session is { PrincipalType: RuntimePrincipalType.StoreDevice, StoreDeviceId: not null };

    /// <summary>
    /// Filters the stored verifier to the current session's organization and device. Any mismatch,
    /// or no session, gives null, which callers treat as missing.
    /// </summary>
    private async Task<OrganizationOwnerPinVerifier?> CurrentVerifierAsync(
        CancellationToken cancellationToken)
    {
        var session = _sessionContext?.Session;
        var verifier = await _verifierStore!.ReadAsync(cancellationToken);
        return verifier is not null
               && session is not null
               && verifier.OrganizationId == session.OrganizationId
               && verifier.StoreDeviceId == session.StoreDeviceId
            ? verifier
            : null;
    }

    private async Task<OwnerPinResult> SetOrganizationPinAsync(
        string pin,
        string confirmation,
        CancellationToken cancellationToken)
    {
        // Validation runs locally before the gateway call, so malformed input never reaches the
        // network.
        var error = ValidateNewPin(pin, confirmation);
        if (error is not null)
        {
            return OwnerPinResult.Failure(error);
        }

        var result = await _organizationGateway!.SetAsync(
            pin,
            cancellationToken);
        return result.Status == OrganizationOwnerPinGatewayStatus.Success
            ? OwnerPinResult.Success()
            : OwnerPinResult.Failure(
                "Не удалось сохранить PIN организации. Проверьте подключение.");
    }

    private async Task<OwnerPinResult> UnlockOrganizationPinAsync(
        string pin,
        OrganizationOwnerPinVerifier verifier,
        CancellationToken cancellationToken)
    {
        // A lock saved with the cached verifier blocks the attempt before any online or offline
        // check.
        var retryAfter = RetryAfter(verifier.LockedUntilUtc);
        if (retryAfter is not null)
        {
            return TooManyAttempts(retryAfter.Value);
        }

        if (_organizationGateway is not null)
        {
            var online = await _organizationGateway.VerifyAsync(
                pin,
                cancellationToken);
            if (online.Status == OrganizationOwnerPinGatewayStatus.Success)
            {
                StartAdministrativeSession();
                return OwnerPinResult.Success();
            }

            if (online.Status == OrganizationOwnerPinGatewayStatus.InvalidPin)
            {
                return OwnerPinResult.Failure("Неверный PIN");
            }

            if (online.Status == OrganizationOwnerPinGatewayStatus.Locked)
            {
                return TooManyAttempts(FailedAttemptsLockout);
            }

            // Only Unavailable falls through to the offline hash check. Any other unexpected
            // status fails here.
            if (online.Status != OrganizationOwnerPinGatewayStatus.Unavailable)
            {
                return OwnerPinResult.Failure(
                    "Не удалось проверить PIN организации.");
            }
        }

        // The format is checked before hashing, so malformed input fails without running the
        // costly derivation, yet still counts as a miss.
        var matches = pin is { Length: >= MinimumPinLength and <= MaximumPinLength }
            && pin.All(char.IsAsciiDigit)
            && VerifyOfflinePin(pin, verifier);
        if (!matches)
        {
            // The counter is only reset by a successful entry. Example: the fourth miss stores 4
            // and no lock, and the fifth stores 5 with a lock 60 seconds ahead.
            var attempts = verifier.FailedAttempts + 1;
            var locked = attempts >= MaximumFailedAttempts
                ? UtcNow.Add(FailedAttemptsLockout)
                : (DateTimeOffset?)null;
            // The updated record is written with a with-expression and keeps the verifier's hash,
            // salt, version and identifiers.
            await _verifierStore!.SaveAsync(
                verifier with { FailedAttempts = attempts, LockedUntilUtc = locked },
                cancellationToken);
            return locked is not null
                ? TooManyAttempts(FailedAttemptsLockout)
                : OwnerPinResult.Failure("Неверный PIN");
        }

        // A write happens only when there is something to clear, which avoids a store save on
        // every clean unlock.
        if (verifier.FailedAttempts != 0 || verifier.LockedUntilUtc is not null)
        {
            await _verifierStore!.SaveAsync(
                verifier with
                {
                    FailedAttempts = 0,
                    LockedUntilUtc = null
                },
                cancellationToken);
        }

        StartAdministrativeSession();
        return OwnerPinResult.Success();
    }

    private static bool VerifyOfflinePin(
        string pin,
        OrganizationOwnerPinVerifier verifier)
    {
        var hash = DeriveHash(pin, verifier.Salt, verifier.Iterations);
        try
        {
            // FixedTimeEquals takes the same time for any contents of equal-length inputs. The
            // derived copy is then wiped.
            return CryptographicOperations.FixedTimeEquals(hash, verifier.Hash);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(hash);
        }
    }

    /// <summary>
    /// Null when there is no lock or it has passed, otherwise the remaining span.
    /// </summary>
    private TimeSpan? RetryAfter(DateTimeOffset? until) =>
        until.HasValue && until.Value > UtcNow
            ? until.Value - UtcNow
            : null;

    private async Task<OwnerPinResult?> ResetExpiredLockoutAsync(
        SecuritySettings settings,
        CancellationToken cancellationToken)
    {
        var retryAfter = GetRetryAfter(settings);
        if (retryAfter is not null)
        {
            return TooManyAttempts(retryAfter.Value);
        }

        // The lock has expired, so the counter and the lock are both cleared and persisted. The
        // next miss then counts from one.
        if (settings.LockedUntilUtc is not null)
        {
            settings.FailedPinAttempts = 0;
            settings.LockedUntilUtc = null;
            settings.UpdatedAtUtc = UtcNow.UtcDateTime;
            await _repository.UpdateAsync(settings, cancellationToken);
        }

        return null;
    }

    private async Task<OwnerPinResult> RegisterFailedAttemptAsync(
        SecuritySettings settings,
        CancellationToken cancellationToken)
    {
        // The fifth consecutive miss sets a 60-second lock. The failure result then reports the
        // full lockout instead of wrong PIN.
        settings.FailedPinAttempts++;
        settings.UpdatedAtUtc = UtcNow.UtcDateTime;
        if (settings.FailedPinAttempts >= MaximumFailedAttempts)
        {
            settings.LockedUntilUtc = UtcNow.Add(FailedAttemptsLockout).UtcDateTime;
        }

        await _repository.UpdateAsync(settings, cancellationToken);

        return settings.LockedUntilUtc is not null
            ? TooManyAttempts(FailedAttemptsLockout)
            : OwnerPinResult.Failure("Неверный PIN");
    }

    private TimeSpan? GetRetryAfter(SecuritySettings? settings)
    {
        if (settings?.LockedUntilUtc is null)
        {
            return null;
        }

        // The stored DateTime is treated as UTC whatever Kind it carries, then compared with the
        // provider's current time.
        var retryAfter = new DateTimeOffset(
            DateTime.SpecifyKind(
                settings.LockedUntilUtc.Value,
                DateTimeKind.Utc)) - UtcNow;
        return retryAfter > TimeSpan.Zero ? retryAfter : null;
    }

    private static OwnerPinResult TooManyAttempts(TimeSpan retryAfter)
    {
        // Seconds are rounded up and kept at least 1. Example: 12.3 s shows 13, and 0.2 s shows 1.
        var retrySeconds = Math.Max(1,
            (int)Math.Ceiling(retryAfter.TotalSeconds));
        return OwnerPinResult.Failure(
            $"Слишком много неверных попыток. Повторите через {retrySeconds} секунд.",
            retryAfter);
    }

    internal static string? ValidateNewPinForReset(
        string? pin,
        string? confirmation)
    {
        return ValidateNewPin(pin, confirmation);
    }

    /// <summary>
    /// Derives a fresh salt and hash and wipes the old arrays in place before swapping them in. The
    /// failure counters are not touched here.
    /// </summary>
    internal static void ReplaceCredential(
        SecuritySettings settings,
        string pin,
        DateTime updatedAtUtc)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var hash = DeriveHash(pin, salt, Pbkdf2Iterations);
        CryptographicOperations.ZeroMemory(settings.PinHash);
        CryptographicOperations.ZeroMemory(settings.PinSalt);
        settings.PinHash = hash;
        settings.PinSalt = salt;
        settings.PinIterations = Pbkdf2Iterations;
        settings.PinHashAlgorithm = HashAlgorithm;
        settings.UpdatedAtUtc = updatedAtUtc;
    }

    private static string? ValidateNewPin(string? pin, string? confirmation)
    {
        if (string.IsNullOrEmpty(pin))
        {
            return "Введите новый PIN.";
        }

        // Example: "12a4" and "123" fail here, while "0000" and "12345678" pass this check.
        if (pin.Length is < MinimumPinLength or > MaximumPinLength || pin.Any(character => !char.IsAsciiDigit(character)))
        {
            return "PIN должен содержать от 4 до 8 цифр.";
        }

        if (ServicePinVerifier.Matches(pin))
        {
            return "Выберите другой PIN владельца.";
        }

        // Ordinal comparison, so a null confirmation never matches a PIN that passed the checks
        // above.
        if (!string.Equals(pin, confirmation, StringComparison.Ordinal))
        {
            return "Введённые PIN не совпадают.";
        }

        return null;
    }

    /// <summary>
    /// All four conditions must hold. A credential that fails any of them cannot unlock.
    /// </summary>
    private static bool IsValidStoredCredential(SecuritySettings settings) =>
        settings.PinHash.Length == HashSize
        && settings.PinSalt.Length >= SaltSize
        && settings.PinIterations > 0
        && string.Equals(settings.PinHashAlgorithm, HashAlgorithm, StringComparison.Ordinal);

    private static byte[] DeriveHash(string pin, byte[] salt, int iterations)
    {
        // The UTF-8 bytes of the PIN are wiped after derivation. The returned hash belongs to the
        // caller, which wipes it or stores it.
        var pinBytes = Encoding.UTF8.GetBytes(pin);
        var hash = new byte[HashSize];
        try
        {
            Rfc2898DeriveBytes.Pbkdf2(
                pinBytes,
                salt,
                hash,
                iterations,
                HashAlgorithmName.SHA256);

            return hash;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pinBytes);
        }
    }

    private static bool VerifyPin(string pin, SecuritySettings settings)
    {
        // Uses the stored salt and iteration count, so credentials derived with other counts still
        // verify.
        var derivedHash = DeriveHash(pin, settings.PinSalt, settings.PinIterations);
        try
        {
            return CryptographicOperations.FixedTimeEquals(derivedHash, settings.PinHash);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(derivedHash);
        }
    }
}
