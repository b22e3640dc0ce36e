/*
 * Signs a client in, registers owners, restores and refreshes sessions, and hands out access
 * tokens. Tokens, the account id and the preferred store location live in memory, while the
 * refresh session is kept in a secure store. Each entry point checks that the backend is available
 * and gets tokens from the gateway, then CompleteAuthenticationAsync finishes the work. It saves
 * the refresh session, loads the identity, resolves the selected store location, saves again and
 * publishes an OnlineSession to the shared session context. Only RefreshAsync and
 * GetAccessTokenAsync go through the single-permit refresh gate. RefreshCoreAsync does not take
 * the gate itself, so it relies on its caller to hold it.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Serves both as the user-facing authentication service and as the access-token source for other
/// callers. When no TimeProvider is given, the system clock is used for token expiry checks.
/// </summary>
public sealed class ClientAuthenticationService(
    IBackendAvailabilityService backendAvailability,
    IClientAuthenticationGateway gateway,
    ISecureRefreshSessionStore secureSessionStore,
    IOnlineSessionContext sessionContext,
    TimeProvider? timeProvider = null)
    : IClientAuthenticationService, IAccessTokenProvider
{
    /// <summary>
    /// Ordinal, case-sensitive product id. It relaxes the organization-name rule, requires legal
    /// acceptance at registration, and switches CompleteAuthenticationAsync to the
    /// email-verification outcome.
    /// </summary>
    private const string MirinorProductId = "mirinor";
    /// <summary>
    /// A token with this much time left or less counts as stale. For example, an access token that
    /// expires at 12:00:30 and is checked at 11:59:40 has 50 seconds left, which is not more than
    /// one minute, so a refresh runs.
    /// </summary>
    private static readonly TimeSpan AccessTokenRefreshMargin = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Lets only one refresh run at a time. GetAccessTokenAsync and RefreshAsync both wait on it.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    private ClientTokenSet? _tokens;
    /// <summary>
    /// Null means the signed-in account is not yet known. SaveSecureSessionAsync throws while it is
    /// null, so saves are skipped or guarded until it is set.
    /// </summary>
    private Guid? _userAccountId;
    private Guid? _preferredStoreLocationId;

    public OnlineSession? GetCurrentSession() => sessionContext.Session;

    /// <summary>
    /// Local checks run in a fixed order and the first failure is returned, so a request with both
    /// a bad login and a bad email reports InvalidLogin. The network is contacted only after all
    /// local checks pass.
    /// </summary>
    public async Task<ClientOwnerRegistrationResult> RegisterOwnerAsync(ClientOwnerRegistrationInput input, CancellationToken cancellationToken = default)
    {
        var isMirinor = string.Equals(input.ProductId, MirinorProductId, StringComparison.Ordinal);
        if (!isMirinor && string.IsNullOrWhiteSpace(input.OrganizationDisplayName))
        {
            return new ClientOwnerRegistrationResult(ClientOwnerRegistrationStatus.InvalidOrganizationName, null);
        }

        if (string.IsNullOrWhiteSpace(input.Login))
        {
            return new ClientOwnerRegistrationResult(ClientOwnerRegistrationStatus.InvalidLogin, null);
        }

        if (string.IsNullOrWhiteSpace(input.Email) || !IsPlausibleEmail(input.Email))
        {
            return new ClientOwnerRegistrationResult(ClientOwnerRegistrationStatus.InvalidEmail, null);
        }

        if (!string.Equals(input.Password, input.PasswordConfirmation, StringComparison.Ordinal))
        {
            return new ClientOwnerRegistrationResult(ClientOwnerRegistrationStatus.PasswordMismatch, null);
        }

        // The length bounds are inclusive: 11 characters are rejected, while 12 and 128 are
        // accepted.
        if (input.Password.Length is < 12 or > 128)
        {
            return new ClientOwnerRegistrationResult(ClientOwnerRegistrationStatus.InvalidPassword, null);
        }

        // Privacy and terms acceptance are required only for the mirinor product. Other products
        // instead need an organization name.
        if (isMirinor && (!input.PrivacyPolicyAcknowledged || !input.TermsAccepted))
        {
            return new ClientOwnerRegistrationResult(ClientOwnerRegistrationStatus.LegalAcceptanceRequired, null);
        }

        var availability = await CheckAvailabilityAsync(cancellationToken);
        if (availability is not null)
        {
            return new ClientOwnerRegistrationResult(ClientOwnerRegistrationStatus.ServerUnavailable, null, availability.Message);
        }

        var registration = await gateway.RegisterOwnerAsync(input, cancellationToken);
        // A gateway success that carries no tokens is treated as a failure and mapped through
        // MapRegistrationFailure.
        if (registration.Status != ClientOwnerRegistrationGatewayStatus.Success || registration.Tokens is null)
        {
            return new ClientOwnerRegistrationResult(MapRegistrationFailure(registration.Status), null);
        }

        // Clearing the account id makes CompleteAuthenticationAsync skip its first save. This
        // keeps a previous user's id from being stored with the new tokens, and the save happens
        // once the identity is known.
        _userAccountId = null;
        var authenticated = await CompleteAuthenticationAsync(registration.Tokens, null, null, cancellationToken);
        // The account already exists on the server at this point. A failed sign-in afterwards is
        // therefore reported as SuccessSessionUnavailable, unless the failure was in secure
        // storage.
        return authenticated.Status is ClientAuthenticationStatus.Authenticated or ClientAuthenticationStatus.PendingEmailVerification
            && authenticated.Session is not null
                ? new ClientOwnerRegistrationResult(ClientOwnerRegistrationStatus.Success, authenticated.Session)
                : new ClientOwnerRegistrationResult(
                    authenticated.Status == ClientAuthenticationStatus.SecureStorageFailure
                        ? ClientOwnerRegistrationStatus.SecureStorageFailure
                        : ClientOwnerRegistrationStatus.SuccessSessionUnavailable,
                    null);
    }

    public async Task<ClientAuthenticationResult> LoginAsync(string login, string password, CancellationToken cancellationToken = default)
    {
        var availabilityFailure = await CheckAvailabilityAsync(cancellationToken);
        if (availabilityFailure is not null) return availabilityFailure;

        var tokenResult = await gateway.LoginAsync(login, password, cancellationToken);
        if (tokenResult.Status != ClientAuthenticationGatewayStatus.Success || tokenResult.Value is null)
        {
            return MapGatewayFailure(tokenResult.Status, true);
        }

        // The stored preference travels with its account id, so CompleteAuthenticationAsync can
        // discard it when a different user signs in. A failed or empty read simply leaves both
        // values null.
        Guid? preferredLocation = null;
        Guid? preferredForUserAccountId = null;
        var storedSession = await secureSessionStore.ReadAsync(cancellationToken);
        if (storedSession.Status == SecureSessionReadStatus.Success && storedSession.Session is not null)
        {
            preferredLocation = storedSession.Session.PreferredStoreLocationId;
            preferredForUserAccountId = storedSession.Session.UserAccountId;
        }

        // As in registration, this keeps the first save from pairing the new tokens with a stale
        // account id.
        _userAccountId = null;
        return await CompleteAuthenticationAsync(tokenResult.Value, preferredLocation, preferredForUserAccountId, cancellationToken);
    }

    /// <summary>
    /// Resumes a session from the stored refresh token without asking for credentials.
    /// </summary>
    public async Task<ClientAuthenticationResult> RestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        var stored = await secureSessionStore.ReadAsync(cancellationToken);
        if (stored.Status == SecureSessionReadStatus.NotFound)
            return new ClientAuthenticationResult(
                ClientAuthenticationStatus.NoStoredSession,
                null);

        // A corrupt or empty stored session is deleted and memory cleared, so later calls do not
        // read it again.
        if (stored.Status == SecureSessionReadStatus.Corrupt
            || stored.Session is null)
        {
            await secureSessionStore.DeleteAsync(cancellationToken);
            ClearMemorySession();
            return new ClientAuthenticationResult(
                ClientAuthenticationStatus.NoStoredSession,
                null,
                "Сохранённая сессия повреждена. Войдите снова.");
        }

        // Memory is loaded from the store before any network call, so these values are set even
        // when the server turns out to be unavailable.
        _userAccountId = stored.Session.UserAccountId;
        _preferredStoreLocationId = stored.Session.PreferredStoreLocationId;
        var availabilityFailure = await CheckAvailabilityAsync(cancellationToken);
        if (availabilityFailure is not null)
            return availabilityFailure;

        var tokenResult = await gateway.RefreshAsync(stored.Session.RefreshToken, cancellationToken);
        if (tokenResult.Status != ClientAuthenticationGatewayStatus.Success
            || tokenResult.Value is null)
        {
            // Only a session the server rejects is deleted. Server or response failures keep the
            // stored session so a later restore can retry.
            if (tokenResult.Status == ClientAuthenticationGatewayStatus.InvalidSession)
            {
                await secureSessionStore.DeleteAsync(cancellationToken);
                ClearMemorySession();
            }

            return MapGatewayFailure(tokenResult.Status, false);
        }

        return await CompleteAuthenticationAsync(
            tokenResult.Value,
            stored.Session.PreferredStoreLocationId,
            stored.Session.UserAccountId,
            cancellationToken);
    }

    /// <summary>
    /// Serializes refreshes through the gate, so two callers never send the same refresh token at
    /// the same time.
    /// </summary>
    public async Task<ClientAuthenticationResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            return await RefreshCoreAsync(cancellationToken);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Returns the cached access token while it has more than the refresh margin left. Otherwise it
    /// refreshes under the same gate and returns null unless the refresh result reports
    /// IsAuthenticated.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            // A local copy keeps the expiry check and the returned token tied to the same token
            // set.
            var tokens = _tokens;
            if (tokens is not null &&
                tokens.AccessTokenExpiresAtUtc - _timeProvider.GetUtcNow() > AccessTokenRefreshMargin)
            {
                return tokens.AccessToken;
            }

            var result = await RefreshCoreAsync(cancellationToken);
            return result.IsAuthenticated ? _tokens?.AccessToken : null;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Only a location listed in the current session can be chosen. With no session, or an empty
    /// location list, the request is refused as InvalidSession.
    /// </summary>
    public async Task<ClientAuthenticationResult> SelectLocationAsync(Guid storeLocationId, CancellationToken cancellationToken = default)
    {
        var session = sessionContext.Session;
        if (session is null || session.StoreLocations.All(location => location.Id != storeLocationId))
        {
            return new ClientAuthenticationResult(
                ClientAuthenticationStatus.InvalidSession,
                session,
                "Торговая точка недоступна текущему пользователю.");
        }

        // The record copy changes only the selection. The context is updated only after persisting
        // succeeds.
        var selected = session with { SelectedStoreLocationId = storeLocationId };
        // The previous preference is kept so it can be restored if the secure save fails. In that
        // case the context keeps its old selection, although the result carries the attempted one.
        var priorPreferredStoreLocationId = _preferredStoreLocationId;
        _preferredStoreLocationId = storeLocationId;
        // Nothing is persisted until tokens and an account id exist. A selection made before then
        // lives only in memory and the context.
        if (_tokens is not null && _userAccountId is not null)
        {
            try { await SaveSecureSessionAsync(_tokens, cancellationToken); }
            catch
            {
                _preferredStoreLocationId = priorPreferredStoreLocationId;
                return new ClientAuthenticationResult(
                    ClientAuthenticationStatus.SecureStorageFailure,
                    selected,
                    "Не удалось безопасно сохранить выбранную торговую точку.");
            }
        }

        sessionContext.SetSession(selected);
        return new ClientAuthenticationResult(ClientAuthenticationStatus.Authenticated, selected);
    }

    /// <summary>
    /// Reads the store list from the server again before selecting, so a store created since
    /// sign-in can be selected.
    /// </summary>
    public async Task<ClientAuthenticationResult> SelectStoreLocationAsync(Guid storeLocationId, CancellationToken cancellationToken = default)
    {
        // RefreshAsync releases the gate before selection runs. If the refresh produced no
        // session, its result is returned unchanged.
        var refreshed = await RefreshAsync(cancellationToken);
        return refreshed.Session is null ? refreshed : await SelectLocationAsync(storeLocationId, cancellationToken);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // The token is captured first so the server logout call can still be made.
        var accessToken = _tokens?.AccessToken;
        try
        {
            if (!string.IsNullOrWhiteSpace(accessToken))
                await gateway.LogoutAsync(accessToken, cancellationToken);
        }
        catch
        {
            // Local state must still be cleared even when the network/server is unavailable.
        }
        finally
        {
            // Deletion ignores the caller's cancellation so a refresh token is not left behind.
            // The inner finally clears memory even when deletion throws.
            try { await secureSessionStore.DeleteAsync(CancellationToken.None); }
            finally { ClearMemorySession(); }
        }
    }

    /// <summary>
    /// The caller must hold the refresh gate. It uses the in-memory refresh token and falls back to
    /// the stored one, which also reloads the account id and preference.
    /// </summary>
    private async Task<ClientAuthenticationResult> RefreshCoreAsync(CancellationToken cancellationToken)
    {
        var refreshToken = _tokens?.RefreshToken;
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            var stored = await secureSessionStore.ReadAsync(cancellationToken);
            if (stored.Status != SecureSessionReadStatus.Success || stored.Session is null)
            {
                // Only a corrupt entry is deleted. A missing one just clears memory, and both
                // cases report InvalidSession.
                if (stored.Status == SecureSessionReadStatus.Corrupt)
                    await secureSessionStore.DeleteAsync(cancellationToken);
                ClearMemorySession();
                return new ClientAuthenticationResult(
                    ClientAuthenticationStatus.InvalidSession,
                    null);
            }

            refreshToken = stored.Session.RefreshToken;
            _userAccountId = stored.Session.UserAccountId;
            _preferredStoreLocationId = stored.Session.PreferredStoreLocationId;
        }

        var availabilityFailure = await CheckAvailabilityAsync(cancellationToken);
        if (availabilityFailure is not null)
            return availabilityFailure;

        var tokenResult = await gateway.RefreshAsync(refreshToken, cancellationToken);
        if (tokenResult.Status != ClientAuthenticationGatewayStatus.Success
            || tokenResult.Value is null)
        {
            if (tokenResult.Status == ClientAuthenticationGatewayStatus.InvalidSession)
            {
                await secureSessionStore.DeleteAsync(cancellationToken);
                ClearMemorySession();
            }
            return MapGatewayFailure(tokenResult.Status, false);
        }

        // Passing the current account id as the owner of the preference keeps the chosen location
        // only if the server confirms the same account.
        return await CompleteAuthenticationAsync(
            tokenResult.Value,
            _preferredStoreLocationId,
            _userAccountId,
            cancellationToken);
    }

    /// <summary>
    /// Finishes every successful token exchange: saves, loads the identity, picks a location, saves
    /// again, publishes the session and returns a status. Any secure-storage failure wipes both the
    /// store and memory.
    /// </summary>
    private async Task<ClientAuthenticationResult> CompleteAuthenticationAsync(
        ClientTokenSet tokens,
        Guid? preferredStoreLocationId,
        Guid? preferredForUserAccountId,
        CancellationToken cancellationToken)
    {
        _tokens = tokens;
        _preferredStoreLocationId = preferredStoreLocationId;
        // During restore or refresh the account id is already known, so the rotated refresh token
        // is saved before the identity call. After login or registration this step is skipped.
        if (_userAccountId is not null)
        {
            try { await SaveSecureSessionAsync(tokens, cancellationToken); }
            catch
            {
                // The caller's cancellation is not used here, so a half-written session is always
                // removed.
                await secureSessionStore.DeleteAsync(CancellationToken.None);
                ClearMemorySession();
                return new ClientAuthenticationResult(ClientAuthenticationStatus.SecureStorageFailure, null,
                    "Не удалось безопасно сохранить сессию.");
            }
        }

        var identityResult = await gateway.GetCurrentSessionAsync(tokens.AccessToken, cancellationToken);
        if (identityResult.Status != ClientAuthenticationGatewayStatus.Success || identityResult.Value is null)
        {
            if (identityResult.Status == ClientAuthenticationGatewayStatus.InvalidSession)
            {
                await secureSessionStore.DeleteAsync(cancellationToken);
                ClearMemorySession();
            }
            return MapGatewayFailure(identityResult.Status, false);
        }

        var identity = identityResult.Value;
        _userAccountId = identity.UserAccountId;
        // A preference saved by another account is dropped. For example, if the store held account
        // A's location and account B signs in, the preference becomes null.
        if (preferredForUserAccountId != identity.UserAccountId)
        {
            preferredStoreLocationId = null;
        }

        var selectedLocationId = ResolveSelectedLocation(identity.StoreLocations, preferredStoreLocationId);
        _preferredStoreLocationId = selectedLocationId;
        // The second save records the server-confirmed account id and the resolved location.
        try { await SaveSecureSessionAsync(tokens, cancellationToken); }
        catch
        {
            await secureSessionStore.DeleteAsync(CancellationToken.None);
            ClearMemorySession();
            return new ClientAuthenticationResult(ClientAuthenticationStatus.SecureStorageFailure, null,
                "Не удалось безопасно сохранить сессию.");
        }

        var session = MapSession(identity, selectedLocationId);
        sessionContext.SetSession(session);

        // A mirinor user with no organization and no platform role returns before any store
        // checks. The result is Authenticated once verified, and PendingEmailVerification
        // otherwise.
        if (string.Equals(session.ProductId, MirinorProductId, StringComparison.Ordinal)
            && session.OrganizationId is null
            && session.PlatformRole == PlatformRole.None)
        {
            return new ClientAuthenticationResult(
                session.IsVerifiedMirinorRegistrant
                    ? ClientAuthenticationStatus.Authenticated
                    : ClientAuthenticationStatus.PendingEmailVerification,
                session,
                session.IsVerifiedMirinorRegistrant ? null : "Подтвердите электронную почту.");
        }

        // A platform administrator who is not an employee and has no stores gets a separate status
        // instead of a location error.
        if (session.PlatformRole == PlatformRole.PlatformAdministrator && session.EmployeeId is null && session.StoreLocations.Count == 0)
        {
            return new ClientAuthenticationResult(ClientAuthenticationStatus.PlatformAdministratorWithoutStore, session,
                "Администрирование платформы будет доступно в отдельном интерфейсе");
        }

        // An owner with no locations is still allowed in. Every other role is refused.
        if (session.StoreLocations.Count == 0 && session.EmployeeRole != EmployeeRole.Owner)
        {
            return new ClientAuthenticationResult(ClientAuthenticationStatus.NoAvailableStoreLocations, session,
                "Для пользователя нет доступных торговых точек.");
        }

        // Only an owner reaches this point with zero locations, and is allowed in without a
        // selection.
        if (session.StoreLocations.Count == 0)
        {
            return new ClientAuthenticationResult(ClientAuthenticationStatus.Authenticated, session);
        }

        // A null selection here means several locations and no matching preference, so the user
        // must choose one.
        return selectedLocationId is null
            ? new ClientAuthenticationResult(ClientAuthenticationStatus.LocationSelectionRequired, session)
            : new ClientAuthenticationResult(ClientAuthenticationStatus.Authenticated, session);
    }

    /// <summary>
    /// Stores whatever _preferredStoreLocationId holds at call time, so callers set that field
    /// before saving.
    /// </summary>
    private async Task SaveSecureSessionAsync(ClientTokenSet tokens, CancellationToken cancellationToken)
    {
        if (_userAccountId is null)
            throw new InvalidOperationException("UserAccountId отсутствует.");
        await secureSessionStore.SaveAsync(
            new StoredRefreshSession(
                _userAccountId.Value,
                tokens.RefreshToken,
                tokens.RefreshTokenExpiresAtUtc,
                _preferredStoreLocationId),
            cancellationToken);
    }

    /// <summary>
    /// A rejected request is reported to the user as an invalid email. Any status not listed,
    /// including unexpected ones, becomes ServerUnavailable.
    /// </summary>
    private static ClientOwnerRegistrationStatus MapRegistrationFailure(ClientOwnerRegistrationGatewayStatus status) => status switch
    {
        ClientOwnerRegistrationGatewayStatus.InvalidRequest => ClientOwnerRegistrationStatus.InvalidEmail,
        ClientOwnerRegistrationGatewayStatus.LegalDocumentsChanged => ClientOwnerRegistrationStatus.LegalDocumentsChanged,
        ClientOwnerRegistrationGatewayStatus.DuplicateLogin => ClientOwnerRegistrationStatus.DuplicateLogin,
        ClientOwnerRegistrationGatewayStatus.DuplicateEmail => ClientOwnerRegistrationStatus.DuplicateEmail,
        ClientOwnerRegistrationGatewayStatus.DuplicateAccount => ClientOwnerRegistrationStatus.DuplicateAccount,
        ClientOwnerRegistrationGatewayStatus.RegistrationDisabled => ClientOwnerRegistrationStatus.RegistrationDisabled,
        ClientOwnerRegistrationGatewayStatus.MalformedResponse => ClientOwnerRegistrationStatus.MalformedResponse,
        _ => ClientOwnerRegistrationStatus.ServerUnavailable
    };

    private static bool IsPlausibleEmail(string value)
    {
        var trimmed = value.Trim();
        var separator = trimmed.IndexOf('@');
        return separator > 0
            && separator == trimmed.LastIndexOf('@')
            && separator < trimmed.Length - 1
            && !trimmed.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// Returns null when the backend is available, and a ready-to-return failure otherwise. Any
    /// status other than Available or IncompatibleProtocol is reported as a temporary outage.
    /// </summary>
    private async Task<ClientAuthenticationResult?> CheckAvailabilityAsync(CancellationToken cancellationToken)
    {
        var availability = await backendAvailability.CheckAsync(cancellationToken);
        return availability.Status switch
        {
            BackendAvailabilityStatus.Available => null,
            BackendAvailabilityStatus.IncompatibleProtocol => new ClientAuthenticationResult(
                ClientAuthenticationStatus.IncompatibleProtocol,
                null,
                "Версия сервера несовместима с приложением."),
            _ => new ClientAuthenticationResult(
                ClientAuthenticationStatus.ServerUnavailable,
                null,
                "Сервер временно недоступен")
        };
    }

    /// <summary>
    /// Resets all in-memory session state and the shared context together, leaving the secure store
    /// to the caller.
    /// </summary>
    private void ClearMemorySession()
    {
        _tokens = null;
        _userAccountId = null;
        _preferredStoreLocationId = null;
        sessionContext.Clear();
    }

    /// <summary>
    /// A single location is always selected, even if a different preference was saved: preference X
    /// with only location Y yields Y. An empty list, a missing preference or an unknown id yields
    /// null.
    /// </summary>
    private static Guid? ResolveSelectedLocation(IReadOnlyList<OnlineStoreLocation> locations, Guid? preferredStoreLocationId)
    {
        if (locations.Count == 1) return locations[0].Id;
        if (preferredStoreLocationId is null) return null;
        return locations.Any(location => location.Id == preferredStoreLocationId.Value)
            ? preferredStoreLocationId
            : null;
    }

    /// <summary>
    /// Role strings are parsed case-sensitively. An unknown employee role becomes null, and an
    /// unknown platform role becomes None.
    /// </summary>
    private static OnlineSession MapSession(ClientSessionIdentity identity, Guid? selectedLocationId)
    {
        var role = Enum.TryParse<EmployeeRole>(identity.EmployeeRole, false, out var parsedRole)
            ? parsedRole
            : (EmployeeRole?)null;
        var platformRole = Enum.TryParse<PlatformRole>(identity.PlatformRole, false, out var parsedPlatformRole)
            ? parsedPlatformRole
            : PlatformRole.None;
        return new OnlineSession(
            identity.UserAccountId,
            identity.EmployeeId,
            null,
            RuntimePrincipalType.UserAccount,
            identity.DisplayName,
            identity.OrganizationId,
            identity.OrganizationName,
            role,
            platformRole,
            identity.StoreLocations,
            selectedLocationId,
            identity.Email,
            identity.EmailVerifiedAtUtc,
            identity.Entitlement,
            identity.ProductId);
    }

    /// <summary>
    /// The isLogin flag only changes the InvalidSession message, which shows a credentials message
    /// during login. Any unlisted status is reported as a malformed response.
    /// </summary>
    private static ClientAuthenticationResult MapGatewayFailure(
        ClientAuthenticationGatewayStatus status,
        bool isLogin) => status switch
    {
        ClientAuthenticationGatewayStatus.InvalidCredentials => new(
            ClientAuthenticationStatus.InvalidCredentials,
            null,
            "Неверные учётные данные"),
        ClientAuthenticationGatewayStatus.InvalidSession => new(
            ClientAuthenticationStatus.InvalidSession,
            null,
            isLogin ? "Неверные учётные данные" : "Сессия завершена. Войдите снова."),
        ClientAuthenticationGatewayStatus.ServerUnavailable => new(
            ClientAuthenticationStatus.ServerUnavailable,
            null,
            "Сервер временно недоступен"),
        _ => new(
            ClientAuthenticationStatus.MalformedResponse,
            null,
            "Сервер вернул некорректный ответ.")
    };
}
