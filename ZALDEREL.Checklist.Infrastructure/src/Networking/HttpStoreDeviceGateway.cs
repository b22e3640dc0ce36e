/*
 * Calls the backend's store-device endpoints as the device itself: it redeems an activation code,
 * exchanges a device id and secret for an access token, and reads the device's identity with that
 * token. Activation returns the id and secret that CreateSessionAsync takes, and the session's
 * access token is what GetCurrentAsync sends. Each public method builds its request and passes
 * SendAsync three things: the one status that means rejection, the result to report for it, and a
 * mapping from the response DTO. SendAsync applies the timeout, records a diagnostic and turns the
 * outcome into a StoreDeviceGatewayResult.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.DeviceProvisioning;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

/// <summary>
/// Request paths are relative, so httpClient needs a base address for any call to be sent.
/// </summary>
public sealed class HttpStoreDeviceGateway(
    HttpClient httpClient,
    BackendClientOptions options,
    INetworkDiagnosticLog? diagnosticLog = null) : IStoreDeviceGateway
{
    public async Task<StoreDeviceGatewayResult<StoreDeviceActivationCredentials>> ActivateAsync(
        string activationCode,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, "/api/device/activate")
        {
            Content = JsonContent.Create(new StoreDeviceActivationRequest(activationCode)),
        };

        // Only 400 means the activation code was refused; any other non-success status is reported
        // as ServerUnavailable.
        return await SendAsync<StoreDeviceActivationResponse, StoreDeviceActivationCredentials>(
            request,
            HttpStatusCode.BadRequest,
            StoreDeviceGatewayStatus.InvalidCode,
            response => new StoreDeviceActivationCredentials(
                response.StoreDeviceId,
                response.StoreLocationId,
                response.DeviceSecret),
            cancellationToken);
    }

    public async Task<StoreDeviceGatewayResult<StoreDeviceAccessToken>> CreateSessionAsync(
        Guid storeDeviceId,
        string deviceSecret,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, "/api/device/session")
        {
            Content = JsonContent.Create(new StoreDeviceSessionRequest(storeDeviceId, deviceSecret)),
        };

        // A 401 from the session endpoint means the id and secret were refused and is reported as
        // InvalidDevice. The entitlement and the offline grant may each be null in the result.
        return await SendAsync<StoreDeviceSessionResponse, StoreDeviceAccessToken>(
            request,
            HttpStatusCode.Unauthorized,
            StoreDeviceGatewayStatus.InvalidDevice,
            response => new StoreDeviceAccessToken(
                response.AccessToken,
                response.AccessTokenExpiresAtUtc,
                MapEntitlement(response.Entitlement),
                response.OfflineGrant is null
                    ? null
                    : new OfflineEntitlementGrant(
                        response.OfflineGrant.Token,
                        response.OfflineGrant.PublicKey,
                        response.OfflineGrant.ExpiresAtUtc)),
            cancellationToken);
    }

    /// <summary>
    /// Returns null, and the session still succeeds, when the response has no entitlement or either
    /// status string does not parse. Enum.TryParse here is case-sensitive and also accepts numeric
    /// strings, so "3" parses even if no member has that value.
    /// </summary>
    private static OrganizationEntitlement? MapEntitlement(Contracts.Entitlements.OrganizationEntitlementResponse? value)
    {
        if (value is null || !Enum.TryParse(value.ConfiguredStatus, out Domain.Enums.OrganizationEntitlementStatus configured) ||
            !Enum.TryParse(value.EffectiveStatus, out Domain.Enums.OrganizationEntitlementStatus effective))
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

    public async Task<StoreDeviceGatewayResult<StoreDeviceIdentity>> GetCurrentAsync(
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, "/api/device/me");
        // The access token goes in the Authorization header. A 401 here is reported as
        // InvalidDevice, the same status CreateSessionAsync uses for refused credentials.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        return await SendAsync<CurrentStoreDeviceResponse, StoreDeviceIdentity>(
            request,
            HttpStatusCode.Unauthorized,
            StoreDeviceGatewayStatus.InvalidDevice,
            response => new StoreDeviceIdentity(
                response.StoreDeviceId,
                response.OrganizationId,
                response.OrganizationName,
                response.StoreLocationId,
                response.StoreLocationName,
                response.IsActive),
            cancellationToken);
    }

    private async Task<StoreDeviceGatewayResult<TTarget>> SendAsync<TResponse, TTarget>(
        HttpRequestMessage request,
        HttpStatusCode invalidStatus,
        StoreDeviceGatewayStatus invalidResult,
        Func<TResponse, TTarget> map,
        CancellationToken cancellationToken)
    {
        // The diagnostic label comes from the request path as written: "/api/device/me" yields
        // "device-me". A path not listed here, for instance one with a query string added, falls
        // back to "device-request".
        string operation = request.RequestUri?.OriginalString switch
        {
            "/api/device/session" => "device-session",
            "/api/device/me" => "device-me",
            "/api/device/activate" => "device-activation",
            _ => "device-request",
        };
        NetworkRequestDiagnostic diagnostic = new(diagnosticLog, "device-auth", operation);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One timeout covers the whole exchange, because the same token is used both for sending
        // and for the later body read. The caller's own token still cancels through the link.
        timeout.CancelAfter(options.RequestTimeout);
        try
        {
            using HttpResponseMessage response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token);
            // This branch must stay ahead of the IsSuccessStatusCode check, because the invalid
            // status is itself a non-success code and would otherwise be reported as unavailable.
            if (response.StatusCode == invalidStatus)
            {
                diagnostic.Record("rejected", (int)response.StatusCode);
                return new StoreDeviceGatewayResult<TTarget>(invalidResult);
            }
            if (!response.IsSuccessStatusCode)
            {
                diagnostic.Record("http-failure", (int)response.StatusCode);
                return new StoreDeviceGatewayResult<TTarget>(StoreDeviceGatewayStatus.ServerUnavailable);
            }

            // A body holding the JSON literal null yields a null DTO and MalformedResponse. An
            // empty or invalid body throws JsonException, which is caught below with the same
            // outcome.
            TResponse? dto = await response.Content.ReadFromJsonAsync<TResponse>(timeout.Token);
            if (dto is null)
            {
                diagnostic.Record("empty-response", (int)response.StatusCode);
                return new StoreDeviceGatewayResult<TTarget>(StoreDeviceGatewayStatus.MalformedResponse);
            }

            // map runs only on a non-null DTO; an ArgumentException it throws ends in
            // MalformedResponse through the last catch.
            TTarget result = map(dto);
            diagnostic.Record("success", (int)response.StatusCode);
            return new StoreDeviceGatewayResult<TTarget>(StoreDeviceGatewayStatus.Success, result);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates a timeout from the caller's own cancellation. If the caller's
            // token fired, the exception propagates; otherwise the cancellation is reported as
            // ServerUnavailable.
            diagnostic.Record("timeout", null, "RequestTimeout");
            return new StoreDeviceGatewayResult<TTarget>(StoreDeviceGatewayStatus.ServerUnavailable);
        }
        catch (HttpRequestException exception) when (
            exception.HttpRequestError == HttpRequestError.SecureConnectionError ||
            exception.InnerException is AuthenticationException)
        {
            // TLS handshake failures, seen as SecureConnectionError or as an inner
            // AuthenticationException, get their own status. This catch must stay ahead of the
            // general HttpRequestException catch, which would otherwise take them.
            diagnostic.Record("certificate-failure", null, NetworkRequestDiagnostic.Category(exception));
            return new StoreDeviceGatewayResult<TTarget>(StoreDeviceGatewayStatus.CertificateFailure);
        }
        catch (HttpRequestException exception)
        {
            // Any other transport error, such as a refused connection or a DNS failure, counts as
            // ServerUnavailable.
            diagnostic.Record("transport-failure", null, NetworkRequestDiagnostic.Category(exception));
            return new StoreDeviceGatewayResult<TTarget>(StoreDeviceGatewayStatus.ServerUnavailable);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            // Exception types not named in these catches, for example InvalidOperationException,
            // are not handled here and reach the caller.
            diagnostic.Record("malformed-response", null, exception is JsonException
                ? nameof(JsonException)
                : nameof(ArgumentException));
            return new StoreDeviceGatewayResult<TTarget>(StoreDeviceGatewayStatus.MalformedResponse);
        }
    }
}
