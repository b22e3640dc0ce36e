/*
 * Turns owner sign-up, login, token refresh, session lookup and logout into HTTP calls against a
 * backend, and reports each outcome as a status value instead of throwing for HTTP, timeout or
 * JSON failures. Each public method builds its own request and links the caller's token to a
 * per-request timeout from the shared options. It sends through the injected HttpClient, checks
 * the status code, and only then reads and validates the JSON body. Login and refresh share one
 * private helper that differs only in what a 401 means. Registration for one product first
 * confirms the backend still publishes the legal document versions the request carries.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.Authentication;
using ZALDEREL.Checklist.Contracts.Entitlements;
using ZALDEREL.Checklist.Contracts.Legal;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

/// <summary>
/// Holds no per-call state beyond the two readonly fields, so concurrent calls share only the
/// HttpClient and the options.
/// </summary>
public sealed class HttpClientAuthenticationGateway : IClientAuthenticationGateway
{
    /// <summary>
    /// Every route used here is relative, so this client must already have a BaseAddress; a
    /// relative request URI without one makes SendAsync throw.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Only RequestTimeout is read. It is applied per call through CancelAfter on a linked token
    /// source.
    /// </summary>
    private readonly BackendClientOptions _options;

    public HttpClientAuthenticationGateway(
        HttpClient httpClient,
        BackendClientOptions options)
    {
        _httpClient = httpClient;
        _options = options;
    }

    /// <summary>
    /// A token set is returned only with Success; every other status carries null. The request
    /// message is built before the legal-document check, so when that check fails it is disposed
    /// without being sent.
    /// </summary>
    public async Task<ClientOwnerRegistrationGatewayResult> RegisterOwnerAsync(
        ClientOwnerRegistrationInput input,
        CancellationToken cancellationToken = default)
    {
        // The terms and privacy version strings are filled in only for the one product ID tested
        // below; any other product sends null in both positions.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/register-owner")
        {
            Content = JsonContent.Create(new OwnerRegistrationRequest(
                input.OrganizationDisplayName,
                input.Login,
                input.Email,
                input.Password,
                input.PasswordConfirmation,
                input.ProductId,
                input.OwnerDisplayName,
                input.PersonalDataConsentAccepted,
                input.TermsAccepted,
                input.MarketingConsentAccepted,
                input.ProductId == "mirinor"
                    ? "terms-2026-10-11-v4"
                    : null,
                input.ProductId == "mirinor"
                    ? "pd-policy-2026-10-11-v4"
                    : null,
                null,
                input.PrivacyPolicyAcknowledged))
        };
        // One budget covers the whole call: the legal-document GET, the registration POST and
        // every body read. With a 30-second RequestTimeout, the linked token fires 30 seconds
        // after this line however the time was split. A cancelled caller token also cancels it.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(_options.RequestTimeout);

        try
        {
            // For this product the registration POST is sent only if the backend currently lists
            // both version strings placed in the request. Any non-success GET, even a 503, returns
            // LegalDocumentsChanged rather than ServiceUnavailable.
            if (input.ProductId == "mirinor")
            {
                using var documentsResponse = await _httpClient.GetAsync(
                    "/api/legal/documents",
                    timeoutSource.Token);
                if (!documentsResponse.IsSuccessStatusCode)
                {
                    return new ClientOwnerRegistrationGatewayResult(
                        ClientOwnerRegistrationGatewayStatus.LegalDocumentsChanged,
                        null);
                }

                // A body that is not JSON throws JsonException and ends as MalformedResponse. A
                // literal JSON null leaves documents null, which fails the check below.
                var documents = await documentsResponse.Content
                    .ReadFromJsonAsync<LegalDocumentsResponse>(timeoutSource.Token);
                // Both versions must match exactly, by ordinal and case-sensitive comparison, each
                // under its own kind. Extra documents in the list are ignored.
                if (documents?.Documents.Any(x => x.Kind == "terms" &&
                    x.Version == "terms-2026-10-11-v4") != true ||
                    documents.Documents.Any(x => x.Kind == "privacy" &&
                        x.Version == "pd-policy-2026-10-11-v4") != true)
                {
                    return new ClientOwnerRegistrationGatewayResult(
                        ClientOwnerRegistrationGatewayStatus.LegalDocumentsChanged,
                        null);
                }
            }

            // ResponseHeadersRead returns as soon as headers arrive. The body is read later under
            // the same timeout token, so a slow body can still time out.
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeoutSource.Token);
            // The order of checks matters. 503, 409 and 400 each get their own status before the
            // catch-all non-success branch turns everything else into BackendUnavailable.
            if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                return new ClientOwnerRegistrationGatewayResult(
                    ClientOwnerRegistrationGatewayStatus.ServiceUnavailable,
                    null);
            }

            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // A 409 whose body is not JSON ends in the outer JsonException handler as
                // MalformedResponse. A missing or unknown code becomes DuplicateAccount.
                var error = await response.Content.ReadFromJsonAsync<OwnerRegistrationErrorResponse>(
                    timeoutSource.Token);
                // Codes are matched exactly and case-sensitively, so "Duplicate_Email" falls to
                // DuplicateAccount.
                var status = error?.Code switch
                {
                    "duplicate_email" => ClientOwnerRegistrationGatewayStatus.DuplicateEmail,
                    "duplicate_login" => ClientOwnerRegistrationGatewayStatus.DuplicateLogin,
                    _ => ClientOwnerRegistrationGatewayStatus.DuplicateAccount
                };
                return new ClientOwnerRegistrationGatewayResult(status, null);
            }

            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                OwnerRegistrationErrorResponse? error = null;
                // Unlike the 409 branch, a 400 with an unreadable body is swallowed here. It
                // becomes InvalidRequest because the code is then null.
                try
                {
                    error = await response.Content.ReadFromJsonAsync<OwnerRegistrationErrorResponse>(
                        timeoutSource.Token);
                }
                catch (JsonException)
                {
                }

                return new ClientOwnerRegistrationGatewayResult(
                    error?.Code == "legal_version_changed"
                        ? ClientOwnerRegistrationGatewayStatus.LegalDocumentsChanged
                        : ClientOwnerRegistrationGatewayStatus.InvalidRequest,
                    null);
            }

            // Remaining failures such as 401, 404, 500 or 502 all collapse to BackendUnavailable.
            if (!response.IsSuccessStatusCode)
            {
                return new ClientOwnerRegistrationGatewayResult(
                    ClientOwnerRegistrationGatewayStatus.BackendUnavailable,
                    null);
            }

            // A 2xx body of JSON null yields a null token, which the check below reports as
            // MalformedResponse.
            var token = await response.Content.ReadFromJsonAsync<AuthenticationTokenResponse>(
                timeoutSource.Token);
            // A success response counts only when the token type is Bearer (any case), both tokens
            // are non-blank, and neither has already expired against the local clock. A response
            // that is already stale becomes MalformedResponse.
            if (token is null ||
                !string.Equals(token.TokenType, "Bearer", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(token.AccessToken) ||
                string.IsNullOrWhiteSpace(token.RefreshToken) ||
                token.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow ||
                token.RefreshTokenExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                return new ClientOwnerRegistrationGatewayResult(
                    ClientOwnerRegistrationGatewayStatus.MalformedResponse,
                    null);
            }

            // The token type is validated but not stored. The set keeps only the two tokens and
            // their expiry times.
            return new ClientOwnerRegistrationGatewayResult(
                ClientOwnerRegistrationGatewayStatus.Success,
                new ClientTokenSet(
                    token.AccessToken,
                    token.AccessTokenExpiresAtUtc,
                    token.RefreshToken,
                    token.RefreshTokenExpiresAtUtc));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter lets a caller's own cancellation propagate as an exception. Only a
            // cancellation the caller did not request, such as the linked timeout firing, is
            // reported as BackendUnavailable.
            return new ClientOwnerRegistrationGatewayResult(
                ClientOwnerRegistrationGatewayStatus.BackendUnavailable,
                null);
        }
        catch (HttpRequestException)
        {
            // Connection, DNS and TLS failures surface as HttpRequestException and are reported
            // the same way as a timeout.
            return new ClientOwnerRegistrationGatewayResult(
                ClientOwnerRegistrationGatewayStatus.BackendUnavailable,
                null);
        }
        catch (JsonException)
        {
            // Catches JSON failures from the legal-document body, the 409 body and the token body.
            // The 400 body is excluded because its failures are caught inside that branch.
            return new ClientOwnerRegistrationGatewayResult(
                ClientOwnerRegistrationGatewayStatus.MalformedResponse,
                null);
        }
    }

    /// <summary>
    /// A 401 here means a wrong login or password, so it maps to InvalidCredentials.
    /// </summary>
    public Task<ClientAuthenticationGatewayResult<ClientTokenSet>> LoginAsync(
        string login,
        string password,
        CancellationToken cancellationToken = default)
    {
        return SendTokenRequestAsync(
            "/api/auth/login",
            new LoginRequest(login, password),
            ClientAuthenticationGatewayStatus.InvalidCredentials,
            cancellationToken);
    }

    /// <summary>
    /// A 401 here maps to InvalidSession, which lets callers tell a rejected refresh token apart
    /// from bad credentials.
    /// </summary>
    public Task<ClientAuthenticationGatewayResult<ClientTokenSet>> RefreshAsync(
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        return SendTokenRequestAsync(
            "/api/auth/refresh",
            new RefreshRequest(refreshToken),
            ClientAuthenticationGatewayStatus.InvalidSession,
            cancellationToken);
    }

    /// <summary>
    /// Sends the given access token as a Bearer header without checking it first. A blank token
    /// simply reaches the server and normally comes back as 401.
    /// </summary>
    public async Task<ClientAuthenticationGatewayResult<ClientSessionIdentity>> GetCurrentSessionAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/auth/me");
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            accessToken);
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(_options.RequestTimeout);

        try
        {
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeoutSource.Token);

            // Only 401 means the session is gone. Every other non-success code, 403 included, is
            // reported as ServerUnavailable.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new ClientAuthenticationGatewayResult<ClientSessionIdentity>(
                    ClientAuthenticationGatewayStatus.InvalidSession,
                    null);
            }

            if (!response.IsSuccessStatusCode)
            {
                return new ClientAuthenticationGatewayResult<ClientSessionIdentity>(
                    ClientAuthenticationGatewayStatus.ServerUnavailable,
                    null);
            }

            var current = await response.Content
                .ReadFromJsonAsync<CurrentSessionResponse>(timeoutSource.Token);
            // Only the account ID and display name are required. The other identity fields are
            // passed through unchecked.
            if (current is null ||
                current.UserAccountId == Guid.Empty ||
                string.IsNullOrWhiteSpace(current.DisplayName))
            {
                return new ClientAuthenticationGatewayResult<ClientSessionIdentity>(
                    ClientAuthenticationGatewayStatus.InvalidResponse,
                    null);
            }

            // Store locations with an empty ID or a blank name are dropped rather than failing the
            // call; three entries with one Guid.Empty give an array of two. An entitlement that
            // cannot be parsed becomes null instead of an error.
            return new ClientAuthenticationGatewayResult<ClientSessionIdentity>(
                ClientAuthenticationGatewayStatus.Success,
                new ClientSessionIdentity(
                    current.UserAccountId,
                    current.EmployeeId,
                    current.DisplayName,
                    current.OrganizationId,
                    current.OrganizationName,
                    current.EmployeeRole,
                    current.PlatformRole,
                    current.StoreLocations
                        .Where(location => location.Id != Guid.Empty &&
                            !string.IsNullOrWhiteSpace(location.Name))
                        .Select(location => new OnlineStoreLocation(
                            location.Id,
                            location.Name))
                        .ToArray(),
                    current.Email,
                    current.EmailVerifiedAtUtc,
                    MapEntitlement(current.Entitlement),
                    current.ProductId));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Same rule as registration: a timeout becomes ServerUnavailable, while caller
            // cancellation is rethrown.
            return new ClientAuthenticationGatewayResult<ClientSessionIdentity>(
                ClientAuthenticationGatewayStatus.ServerUnavailable,
                null);
        }
        catch (HttpRequestException)
        {
            return new ClientAuthenticationGatewayResult<ClientSessionIdentity>(
                ClientAuthenticationGatewayStatus.ServerUnavailable,
                null);
        }
        catch (JsonException)
        {
            // A non-JSON success body is treated like a body that fails validation.
            return new ClientAuthenticationGatewayResult<ClientSessionIdentity>(
                ClientAuthenticationGatewayStatus.InvalidResponse,
                null);
        }
    }

    /// <summary>
    /// Returns null when the response has no entitlement or when either status string fails to
    /// parse. Enum.TryParse here is case-sensitive, so a status that differs only in case from a
    /// member name yields null.
    /// </summary>
    private static OrganizationEntitlement? MapEntitlement(
        OrganizationEntitlementResponse? value)
    {
        if (value is null ||
            !Enum.TryParse<Domain.Enums.OrganizationEntitlementStatus>(
                value.ConfiguredStatus,
                out var configured) ||
            !Enum.TryParse<Domain.Enums.OrganizationEntitlementStatus>(
                value.EffectiveStatus,
                out var effective))
        {
            return null;
        }

        return new OrganizationEntitlement(
            configured,
            effective,
            value.TrialEndsAtUtc,
            value.ActiveUntilUtc,
            value.GraceEndsAtUtc,
            value.OwnerMutationAllowed,
            value.StoreDeviceMutationAllowed,
            value.Subscription);
    }

    /// <summary>
    /// Logout never reports an outcome. The status code is ignored, and timeouts and transport
    /// errors are swallowed, so the caller cannot tell whether the server ended the session. A
    /// caller's own cancellation still propagates.
    /// </summary>
    public async Task LogoutAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/logout");
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            accessToken);
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(_options.RequestTimeout);

        try
        {
            // The response is disposed straight away, and its body is never read.
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeoutSource.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
        }
        catch (HttpRequestException)
        {
        }
    }

    /// <summary>
    /// Shared by login and refresh. Apart from the route and payload, the only difference is the
    /// status returned for 401. Every other non-success code, including 400 and 503, becomes
    /// ServerUnavailable.
    /// </summary>
    private async Task<ClientAuthenticationGatewayResult<ClientTokenSet>> SendTokenRequestAsync<TRequest>(
        string route,
        TRequest payload,
        ClientAuthenticationGatewayStatus unauthorizedStatus,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, route)
        {
            Content = JsonContent.Create(payload)
        };
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(_options.RequestTimeout);

        try
        {
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeoutSource.Token);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new ClientAuthenticationGatewayResult<ClientTokenSet>(
                    unauthorizedStatus,
                    null);
            }

            if (!response.IsSuccessStatusCode)
            {
                return new ClientAuthenticationGatewayResult<ClientTokenSet>(
                    ClientAuthenticationGatewayStatus.ServerUnavailable,
                    null);
            }

            var token = await response.Content
                .ReadFromJsonAsync<AuthenticationTokenResponse>(timeoutSource.Token);
            // Expiry uses <=, so a token whose expiry equals the current UTC instant already
            // counts as expired and the result is InvalidResponse.
            if (token is null ||
                !string.Equals(token.TokenType, "Bearer", StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(token.AccessToken) ||
                string.IsNullOrWhiteSpace(token.RefreshToken) ||
                token.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow ||
                token.RefreshTokenExpiresAtUtc <= DateTimeOffset.UtcNow)
            {
                return new ClientAuthenticationGatewayResult<ClientTokenSet>(
                    ClientAuthenticationGatewayStatus.InvalidResponse,
                    null);
            }

            return new ClientAuthenticationGatewayResult<ClientTokenSet>(
                ClientAuthenticationGatewayStatus.Success,
                new ClientTokenSet(
                    token.AccessToken,
                    token.AccessTokenExpiresAtUtc,
                    token.RefreshToken,
                    token.RefreshTokenExpiresAtUtc));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout becomes ServerUnavailable, while the caller's own cancellation is rethrown
            // by the filter.
            return new ClientAuthenticationGatewayResult<ClientTokenSet>(
                ClientAuthenticationGatewayStatus.ServerUnavailable,
                null);
        }
        catch (HttpRequestException)
        {
            return new ClientAuthenticationGatewayResult<ClientTokenSet>(
                ClientAuthenticationGatewayStatus.ServerUnavailable,
                null);
        }
        catch (JsonException)
        {
            // A JSON failure while reading the token body is reported the same way as a token that
            // fails validation.
            return new ClientAuthenticationGatewayResult<ClientTokenSet>(
                ClientAuthenticationGatewayStatus.InvalidResponse,
                null);
        }
    }
}
