/*
 * Lets an owner create an activation code for a store location, list that location's devices and
 * revoke a device, each through one authenticated request to the backend. Every method gets a
 * token from the provider first, then sends under a linked timeout and checks 401, then 403, then
 * any other failure. Response bodies are validated before a result is built, and timeProvider is
 * used only to reject an activation code that has already expired. Timeouts and transport errors,
 * TLS failures included, map to ServerUnavailable.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.DeviceProvisioning;
using ZALDEREL.Checklist.Contracts.System;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

/// <summary>
/// Owner-side device management. Each call needs a bearer token from the provider and maps 401 to
/// Unauthorized and 403 to Forbidden.
/// </summary>
public sealed class HttpStoreDeviceProvisioningGateway(
    HttpClient httpClient,
    BackendClientOptions options,
    IAccessTokenProvider accessTokenProvider,
    TimeProvider timeProvider) : IStoreDeviceProvisioningGateway
{
    /// <summary>
    /// Succeeds only with a code that is non-blank, at most 128 characters long and expiring
    /// strictly after the current time from timeProvider. Anything else in a 2xx response becomes
    /// MalformedResponse.
    /// </summary>
    public async Task<StoreDeviceActivationCodeCreationResult> CreateActivationCodeAsync(
        Guid storeLocationId,
        CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace token returns Unauthorized without sending any request.
        string? accessToken = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return new StoreDeviceActivationCodeCreationResult(
                StoreDeviceActivationCodeCreationStatus.Unauthorized,
                null);
        }

        using HttpRequestMessage request = new(
            HttpMethod.Post,
            ApiRoutes.CreateDeviceActivationCode(storeLocationId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked token bounds both the send and the body read by options.RequestTimeout and
        // still honours the caller's token.
        timeout.CancelAfter(options.RequestTimeout);
        try
        {
            using HttpResponseMessage response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token);
            // 401 and 403 are checked before IsSuccessStatusCode because both are non-success
            // codes and would otherwise be reported as ServerUnavailable.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new StoreDeviceActivationCodeCreationResult(
                    StoreDeviceActivationCodeCreationStatus.Unauthorized,
                    null);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                return new StoreDeviceActivationCodeCreationResult(
                    StoreDeviceActivationCodeCreationStatus.Forbidden,
                    null);
            }

            if (!response.IsSuccessStatusCode)
            {
                return new StoreDeviceActivationCodeCreationResult(
                    StoreDeviceActivationCodeCreationStatus.ServerUnavailable,
                    null);
            }

            StoreDeviceActivationCodeResponse? resultDto = await response.Content.ReadFromJsonAsync<StoreDeviceActivationCodeResponse>(timeout.Token);
            // For example, a 129-character code fails this check, and so does an ExpiresAtUtc
            // equal to GetUtcNow(). A null DTO, which the JSON literal null produces, fails it
            // too.
            if (resultDto is null
                || string.IsNullOrWhiteSpace(resultDto.ActivationCode)
                || resultDto.ActivationCode.Length > 128
                || resultDto.ExpiresAtUtc <= timeProvider.GetUtcNow())
            {
                return new StoreDeviceActivationCodeCreationResult(
                    StoreDeviceActivationCodeCreationStatus.MalformedResponse,
                    null);
            }

            return new StoreDeviceActivationCodeCreationResult(
                StoreDeviceActivationCodeCreationStatus.Success,
                new StoreDeviceActivationCode(resultDto.ActivationCode, resultDto.ExpiresAtUtc));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the request timeout lands here. When the caller's own token is cancelled, the
            // filter is false and the exception propagates.
            return new StoreDeviceActivationCodeCreationResult(
                StoreDeviceActivationCodeCreationStatus.ServerUnavailable,
                null);
        }
        catch (HttpRequestException)
        {
            // TLS and connection failures both arrive as HttpRequestException and are not told
            // apart: each is reported as ServerUnavailable.
            return new StoreDeviceActivationCodeCreationResult(
                StoreDeviceActivationCodeCreationStatus.ServerUnavailable,
                null);
        }
        catch (JsonException)
        {
            // Only JsonException maps to MalformedResponse here. Other read exceptions are not
            // caught by this method.
            return new StoreDeviceActivationCodeCreationResult(
                StoreDeviceActivationCodeCreationStatus.MalformedResponse,
                null);
        }
    }

    /// <summary>
    /// Returns the location's devices as an array on success and null for every other status. An
    /// empty device list is valid and gives an empty array.
    /// </summary>
    public async Task<StoreDeviceListResult> ListAsync(
        Guid storeLocationId,
        CancellationToken cancellationToken = default)
    {
        string? accessToken = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return new StoreDeviceListResult(StoreDeviceManagementStatus.Unauthorized, null);
        }

        using HttpRequestMessage request = new(HttpMethod.Get, ApiRoutes.StoreDevices(storeLocationId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(options.RequestTimeout);
        try
        {
            using HttpResponseMessage response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new StoreDeviceListResult(StoreDeviceManagementStatus.Unauthorized, null);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                return new StoreDeviceListResult(StoreDeviceManagementStatus.Forbidden, null);
            }

            if (!response.IsSuccessStatusCode)
            {
                return new StoreDeviceListResult(StoreDeviceManagementStatus.ServerUnavailable, null);
            }

            OwnerStoreDeviceListResponse? resultDto = await response.Content.ReadFromJsonAsync<OwnerStoreDeviceListResponse>(timeout.Token);
            // The whole list is rejected if any one entry is bad: a null DTO or list, an empty id,
            // a default CreatedAtUtc or UpdatedAtUtc, or a repeated id. For three devices where
            // two share an id, Distinct yields 2, which differs from Count 3, so the result is
            // MalformedResponse.
            if (resultDto?.Devices is null
                || resultDto.Devices.Any(device => device.StoreDeviceId == Guid.Empty
                    || device.CreatedAtUtc == default
                    || device.UpdatedAtUtc == default)
                || resultDto.Devices.Select(device => device.StoreDeviceId).Distinct().Count() != resultDto.Devices.Count)
            {
                return new StoreDeviceListResult(StoreDeviceManagementStatus.MalformedResponse, null);
            }

            // Only the id, the active flag and the two timestamps are carried over. ToArray builds
            // the array once, so the result does not re-run the Select.
            return new StoreDeviceListResult(
                StoreDeviceManagementStatus.Success,
                resultDto.Devices.Select(device => new OwnerStoreDevice(
                    device.StoreDeviceId,
                    device.IsActive,
                    device.CreatedAtUtc,
                    device.UpdatedAtUtc)).ToArray());
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // As in CreateActivationCodeAsync, a timeout maps to ServerUnavailable while a caller
            // cancellation propagates. A JsonException from the read maps to MalformedResponse.
            return new StoreDeviceListResult(StoreDeviceManagementStatus.ServerUnavailable, null);
        }
        catch (HttpRequestException)
        {
            return new StoreDeviceListResult(StoreDeviceManagementStatus.ServerUnavailable, null);
        }
        catch (JsonException)
        {
            return new StoreDeviceListResult(StoreDeviceManagementStatus.MalformedResponse, null);
        }
    }

    /// <summary>
    /// Sends the revoke with no request body. NotFound appears only in this method's mapping, for a
    /// 404 on the device id.
    /// </summary>
    public async Task<StoreDeviceRevokeResult> RevokeAsync(
        Guid storeDeviceId,
        CancellationToken cancellationToken = default)
    {
        string? accessToken = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return new StoreDeviceRevokeResult(StoreDeviceManagementStatus.Unauthorized);
        }

        using HttpRequestMessage request = new(HttpMethod.Post, ApiRoutes.RevokeStoreDevice(storeDeviceId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(options.RequestTimeout);
        try
        {
            using HttpResponseMessage response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token);
            // Only 204 counts as a successful revoke. A 200 or any other unlisted code, including
            // other 2xx codes, is reported as ServerUnavailable. The body is never read.
            return response.StatusCode switch
            {
                HttpStatusCode.NoContent => new StoreDeviceRevokeResult(StoreDeviceManagementStatus.Success),
                HttpStatusCode.Unauthorized => new StoreDeviceRevokeResult(StoreDeviceManagementStatus.Unauthorized),
                HttpStatusCode.Forbidden => new StoreDeviceRevokeResult(StoreDeviceManagementStatus.Forbidden),
                HttpStatusCode.NotFound => new StoreDeviceRevokeResult(StoreDeviceManagementStatus.NotFound),
                _ => new StoreDeviceRevokeResult(StoreDeviceManagementStatus.ServerUnavailable),
            };
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout and any HttpRequestException, TLS failures included, give
            // ServerUnavailable. No JsonException catch is needed because no content is parsed.
            return new StoreDeviceRevokeResult(StoreDeviceManagementStatus.ServerUnavailable);
        }
        catch (HttpRequestException)
        {
            return new StoreDeviceRevokeResult(StoreDeviceManagementStatus.ServerUnavailable);
        }
    }
}
