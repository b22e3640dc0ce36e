/*
 * Calls the backend's account-security endpoints over HTTP for email verification and password
 * recovery, and turns each HTTP outcome into a status value instead of throwing. The
 * email-verification calls first attach a bearer token through AuthorizeAsync; if no token is
 * available they return AuthenticationFailed without sending anything. The password-recovery calls
 * are sent without a token. Every call goes through SendAsync, which adds a per-request timeout,
 * and bodies are read through ReadAsync, which returns null for malformed JSON. IsTransportFailure
 * turns network errors, JSON errors and timeouts into CommunicationFailed, but lets cancellation
 * by the caller propagate.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.Authentication;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

public sealed class HttpClientOwnerAccountSecurityGateway : IClientOwnerAccountSecurityGateway
{
    private readonly HttpClient httpClient;
    /// <summary>
    /// Only RequestTimeout is read from these options, and it bounds each send.
    /// </summary>
    private readonly BackendClientOptions options;
    private readonly IAccessTokenProvider accessTokenProvider;

    public HttpClientOwnerAccountSecurityGateway(
        HttpClient httpClient,
        BackendClientOptions options,
        IAccessTokenProvider accessTokenProvider)
    {
        this.httpClient = httpClient;
        this.options = options;
        this.accessTokenProvider = accessTokenProvider;
    }

    public async Task<ClientEmailVerificationRequestResult> RequestEmailVerificationAsync(
        CancellationToken cancellationToken = default)
    {
        // The request is built before authorization so that AuthorizeAsync can set its
        // Authorization header; the using disposes it on every return path.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/account/email-verification/request");

        if (!await this.AuthorizeAsync(request, cancellationToken))
        {
            return new ClientEmailVerificationRequestResult(ClientEmailVerificationRequestStatus.AuthenticationFailed);
        }

        try
        {
            using var response = await this.SendAsync(request, cancellationToken);
            // The body is read before the status checks because the 503 branch reuses its message;
            // a body that is not valid JSON yields null rather than an exception.
            var payload = await ReadAsync<EmailVerificationRequestResponse>(response, cancellationToken);

            // Authentication failures are checked first, so any message the server sends with a
            // 401 or 403 is dropped.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return new ClientEmailVerificationRequestResult(ClientEmailVerificationRequestStatus.AuthenticationFailed);
            }

            if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
            {
                return new ClientEmailVerificationRequestResult(
                    ClientEmailVerificationRequestStatus.CommunicationFailed,
                    Message: payload?.Message);
            }

            // Any other non-success status, or a 2xx whose body could not be read, becomes
            // CommunicationFailed with no message.
            if (!response.IsSuccessStatusCode || payload is null)
            {
                return new ClientEmailVerificationRequestResult(ClientEmailVerificationRequestStatus.CommunicationFailed);
            }

            // The match is exact and ordinal, so any other Status value, including null or
            // "Already_Verified", is treated as Sent and carries the expiry.
            return string.Equals(payload.Status, "already_verified", StringComparison.Ordinal)
                ? new ClientEmailVerificationRequestResult(ClientEmailVerificationRequestStatus.AlreadyVerified, Message: payload.Message)
                : new ClientEmailVerificationRequestResult(
                    ClientEmailVerificationRequestStatus.Sent,
                    payload.ExpiresAtUtc,
                    payload.Message);
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            // Reached only for transport failures or timeouts; cancellation by the caller escapes
            // the filter and propagates.
            return new ClientEmailVerificationRequestResult(ClientEmailVerificationRequestStatus.CommunicationFailed);
        }
    }

    public async Task<ClientEmailVerificationResult> ConfirmEmailVerificationAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/account/email-verification/confirm")
        {
            Content = JsonContent.Create(new ConfirmEmailVerificationRequest(code))
        };

        // The JSON content is attached before authorization, but nothing is sent if no token is
        // available.
        if (!await this.AuthorizeAsync(request, cancellationToken))
        {
            return new ClientEmailVerificationResult(ClientEmailVerificationStatus.AuthenticationFailed);
        }

        try
        {
            using var response = await this.SendAsync(request, cancellationToken);
            var payload = await ReadAsync<ConfirmEmailVerificationResponse>(response, cancellationToken);

            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                return new ClientEmailVerificationResult(ClientEmailVerificationStatus.AuthenticationFailed);
            }

            // A 429 is reported as ServiceUnavailable and keeps the server's message, so callers
            // can show throttling text.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return new ClientEmailVerificationResult(ClientEmailVerificationStatus.ServiceUnavailable, Message: payload?.Message);
            }

            // Any 400 is taken to mean the submitted code was rejected, whatever the body says.
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                return new ClientEmailVerificationResult(ClientEmailVerificationStatus.InvalidCode, Message: payload?.Message);
            }

            if (!response.IsSuccessStatusCode || payload is null)
            {
                return new ClientEmailVerificationResult(ClientEmailVerificationStatus.CommunicationFailed);
            }

            // Both branches carry EmailVerifiedAtUtc and the message; only the status differs.
            return string.Equals(payload.Status, "already_verified", StringComparison.Ordinal)
                ? new ClientEmailVerificationResult(
                    ClientEmailVerificationStatus.AlreadyVerified,
                    payload.EmailVerifiedAtUtc,
                    payload.Message)
                : new ClientEmailVerificationResult(
                    ClientEmailVerificationStatus.Verified,
                    payload.EmailVerifiedAtUtc,
                    payload.Message);
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            return new ClientEmailVerificationResult(ClientEmailVerificationStatus.CommunicationFailed);
        }
    }

    public async Task<ClientPasswordRecoveryRequestResult> RequestPasswordRecoveryAsync(
        string email,
        CancellationToken cancellationToken = default)
    {
        // There is no AuthorizeAsync call here, so this request is sent without a bearer token.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/password-recovery/request")
        {
            Content = JsonContent.Create(new PasswordRecoveryRequest(email))
        };

        try
        {
            using var response = await this.SendAsync(request, cancellationToken);
            // Unlike the other methods, this one checks the status before reading the body, so
            // bodies of failed responses are never parsed.
            if (!response.IsSuccessStatusCode)
            {
                return new ClientPasswordRecoveryRequestResult(ClientPasswordRecoveryRequestStatus.CommunicationFailed);
            }

            var payload = await ReadAsync<PasswordRecoveryRequestResponse>(response, cancellationToken);
            // A 2xx with an unreadable or empty JSON body still counts as CommunicationFailed, not
            // Accepted.
            return payload is null
                ? new ClientPasswordRecoveryRequestResult(ClientPasswordRecoveryRequestStatus.CommunicationFailed)
                : new ClientPasswordRecoveryRequestResult(ClientPasswordRecoveryRequestStatus.Accepted, payload.Message);
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            return new ClientPasswordRecoveryRequestResult(ClientPasswordRecoveryRequestStatus.CommunicationFailed);
        }
    }

    public async Task<ClientPasswordResetResult> ResetPasswordAsync(
        string email,
        string code,
        string newPassword,
        string passwordConfirmation,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/auth/password-recovery/reset")
        {
            Content = JsonContent.Create(new PasswordResetRequest(email, code, newPassword, passwordConfirmation))
        };

        try
        {
            using var response = await this.SendAsync(request, cancellationToken);
            // The payload may be null here, so every later use goes through ?. operators.
            var payload = await ReadAsync<PasswordResetResponse>(response, cancellationToken);

            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                return new ClientPasswordResetResult(
                    ClientPasswordResetStatus.ServiceUnavailable,
                    payload?.Message);
            }

            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                // A 400 is split on the body's Status: only an exact "invalid_request" gives
                // InvalidRequest; any other value, or an unreadable body, gives
                // InvalidOrExpiredCode.
                return string.Equals(payload?.Status, "invalid_request", StringComparison.Ordinal)
                    ? new ClientPasswordResetResult(ClientPasswordResetStatus.InvalidRequest, payload?.Message)
                    : new ClientPasswordResetResult(ClientPasswordResetStatus.InvalidOrExpiredCode, payload?.Message);
            }

            // Success does not require a readable body, so PasswordUpdated may carry a null
            // message; other non-success codes, 401 included, become CommunicationFailed.
            return response.IsSuccessStatusCode
                ? new ClientPasswordResetResult(ClientPasswordResetStatus.PasswordUpdated, payload?.Message)
                : new ClientPasswordResetResult(ClientPasswordResetStatus.CommunicationFailed);
        }
        catch (Exception exception) when (IsTransportFailure(exception, cancellationToken))
        {
            return new ClientPasswordResetResult(ClientPasswordResetStatus.CommunicationFailed);
        }
    }

    private async Task<bool> AuthorizeAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var accessToken = await this.accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        // A null, empty or whitespace-only token counts as not signed in, and the header is left
        // unset.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return false;
        }

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return true;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The linked source cancels when either the caller cancels or RequestTimeout elapses,
        // whichever comes first.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(this.options.RequestTimeout);

        // ResponseHeadersRead returns once headers arrive. The timeout source is disposed on
        // return, so the timeout covers only the wait for headers; reading the body afterwards is
        // bounded only by the caller's token.
        return await this.httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            timeoutSource.Token);
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // This returns null when the JSON body is the literal null.
            return await response.Content.ReadFromJsonAsync<T>(cancellationToken);
        }
        catch (JsonException)
        {
            // For the reference-type response records used here, default is null, which callers
            // treat as "no usable body".
            return default;
        }
    }

    private static bool IsTransportFailure(Exception exception, CancellationToken callerToken)
    {
        // An OperationCanceledException while the caller's token is not cancelled comes from the
        // linked timeout (or the client's own timeout), so it counts as a transport failure. When
        // the caller did cancel, this returns false and the exception propagates.
        return exception is HttpRequestException or JsonException
            || (exception is OperationCanceledException && !callerToken.IsCancellationRequested);
    }
}
