/*
 * Creates store locations, lists archived ones, and archives or restores one through backend HTTP
 * calls, turning responses, timeouts and HttpRequestException failures into status values. Every
 * public method first asks the token provider for a bearer token and returns Unauthorized without
 * sending anything when that token is blank. Each request then runs under a token linked to the
 * caller's and cancelled after the configured request timeout. Error bodies go through one shared
 * reader for their code string, and the archive-related methods share one status mapping. Only the
 * archived-list read resends once with a refreshed token after a 401.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.StoreLocations;
using ZALDEREL.Checklist.Contracts.System;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

/// <summary>
/// All three fields are set once by the constructor and shared by every call, so the class keeps no
/// per-request state between calls.
/// </summary>
public sealed class HttpStoreLocationManagementGateway : IStoreLocationManagementGateway
{
    private readonly HttpClient http;
    /// <summary>
    /// Only RequestTimeout is read from these options, as the time limit for each request.
    /// </summary>
    private readonly BackendClientOptions options;
    private readonly IAccessTokenProvider tokens;

    public HttpStoreLocationManagementGateway(HttpClient httpClient, BackendClientOptions options, IAccessTokenProvider accessTokenProvider)
    {
        http = httpClient;
        this.options = options;
        tokens = accessTokenProvider;
    }

    public async Task<StoreLocationCreationResult> CreateAsync(string name, CancellationToken cancellationToken = default)
    {
        // The token fetch uses only the caller's token, so it is not bounded by the request
        // timeout set up below.
        string? token = await tokens.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(token))
            return new StoreLocationCreationResult(StoreLocationCreationStatus.Unauthorized, null);

        using HttpRequestMessage request = new(HttpMethod.Post, "/api/store-locations")
        {
            Content = JsonContent.Create(new CreateStoreLocationRequest(name))
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timer starts here, so the limit covers sending, reading headers and reading the
        // body, but not the token fetch.
        timeout.CancelAfter(options.RequestTimeout);

        // Only a timeout becomes NetworkError. A cancellation requested by the caller's
        // token is not caught and propagates.
        try
        {
            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // Any status outside 200–299 takes this branch, so redirects are treated as failures
            // too.
            if (!response.IsSuccessStatusCode)
            {
                // The error body is read under the same timeout. For example, a 409 whose body
                // carries code license_limit_reached maps to LicenseLimitReached, while a 409 with
                // an unparseable body gets a null code and maps to DuplicateName.
                string? code = await ReadErrorCodeAsync(response, timeout.Token);
                // Arm order matters: the license arm binds its when-clause to both 403 and 409, so
                // it must precede the plain 403 arm. A 409 with any other non-null code skips both
                // 409 arms and ends as BusinessRejected.
                StoreLocationCreationStatus status = response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized => StoreLocationCreationStatus.Unauthorized,
                    HttpStatusCode.Forbidden or HttpStatusCode.Conflict when code == "license_limit_reached" => StoreLocationCreationStatus.LicenseLimitReached,
                    HttpStatusCode.Forbidden => StoreLocationCreationStatus.Forbidden,
                    HttpStatusCode.Conflict when code is null => StoreLocationCreationStatus.DuplicateName,
                    HttpStatusCode.BadRequest => StoreLocationCreationStatus.InvalidName,
                    >= HttpStatusCode.InternalServerError => StoreLocationCreationStatus.ServerUnavailable,
                    _ => StoreLocationCreationStatus.BusinessRejected
                };
                return new StoreLocationCreationResult(status, null);
            }

            // ResponseHeadersRead leaves the body unread until here, so a timeout while streaming
            // it still ends as NetworkError through the filtered catch.
            CreateStoreLocationResponse? dto = await response.Content.ReadFromJsonAsync<CreateStoreLocationResponse>(timeout.Token);
            // An empty Id, a blank name or a name over 200 characters yields MalformedResponse, as
            // does a JSON null body.
            return dto is not null && dto.Id != Guid.Empty && !string.IsNullOrWhiteSpace(dto.Name) && dto.Name.Length <= 200
                ? new StoreLocationCreationResult(StoreLocationCreationStatus.Success, new CreatedStoreLocation(dto.Id, dto.Name))
                : new StoreLocationCreationResult(StoreLocationCreationStatus.MalformedResponse, null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return new(StoreLocationCreationStatus.NetworkError, null); }
        catch (HttpRequestException) { return new(StoreLocationCreationStatus.NetworkError, null); }
        catch (JsonException) { return new(StoreLocationCreationStatus.MalformedResponse, null); }
    }

    /// <summary>
    /// The first request and any retry share this one linked timeout, so a retry gets no fresh time
    /// budget.
    /// </summary>
    public async Task<ArchivedStoreLocationListResult> ListArchivedAsync(CancellationToken cancellationToken = default)
    {
        string? token = await tokens.GetAccessTokenAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(token))
            return new(StoreLocationArchiveStatus.Unauthorized, null);

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(options.RequestTimeout);
        try
        {
            using HttpResponseMessage response = await SendArchivedReadAsync(token, timeout.Token);
            // A 401 still present after the retry attempt maps to Unauthorized.
            StoreLocationArchiveStatus? failure = MapArchiveFailure(response.StatusCode);
            if (failure is not null)
                return new(failure.Value, null);

            // A body of JSON null gives null rows and therefore MalformedResponse.
            IReadOnlyList<ArchivedStoreLocationResponse>? rows = await response.Content.ReadFromJsonAsync<IReadOnlyList<ArchivedStoreLocationResponse>>(timeout.Token);
            // A single invalid row rejects the whole list instead of being dropped. An empty array
            // passes this check and yields Success with an empty list.
            if (rows is null || rows.Any(value => value.Id == Guid.Empty || string.IsNullOrWhiteSpace(value.Name) || value.Name.Length > 200))
                return new(StoreLocationArchiveStatus.MalformedResponse, null);

            // The rows are copied into a new list of domain objects, so callers never see the
            // response DTOs.
            return new(StoreLocationArchiveStatus.Success, rows.Select(value => new ArchivedStoreLocation(value.Id, value.Name)).ToList());
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return new(StoreLocationArchiveStatus.NetworkError, null); }
        catch (HttpRequestException) { return new(StoreLocationArchiveStatus.NetworkError, null); }
        catch (JsonException) { return new(StoreLocationArchiveStatus.MalformedResponse, null); }
    }

    // List reads retry once with a refreshed token after a 401 response.
    private async Task<HttpResponseMessage> SendArchivedReadAsync(string token, CancellationToken cancellationToken)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, "/api/store-locations/archived");
        // The returned response stays open here because the caller's using statement disposes it.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Every non-401 status, errors included, goes back unchanged for the caller to map.
        if (response.StatusCode != HttpStatusCode.Unauthorized)
            return response;

        try
        {
            // The provider is asked a second time, and the answer is compared with the rejected
            // token by exact ordinal match only.
            string? refreshed = await tokens.GetAccessTokenAsync(cancellationToken);
            // The retry is skipped when no new token is available or the refreshed token is the
            // one just rejected. The original 401 is then returned and maps to Unauthorized.
            if (string.IsNullOrWhiteSpace(refreshed) || string.Equals(refreshed, token, StringComparison.Ordinal))
                return response;
            // The rejected response is disposed only once a retry is certain to be sent, because
            // the 401 path above still returns it.
            response.Dispose();

            using HttpRequestMessage retry = new(HttpMethod.Get, "/api/store-locations/archived");
            retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshed);
            // The retry's response is returned whatever its status, so a second 401 is not retried
            // again and maps to Unauthorized.
            return await http.SendAsync(retry, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch
        {
            // Do not leak the first response when refreshing or resending fails.
            response.Dispose();
            // Rethrowing lets the caller's filtered catches turn a timeout or HttpRequestException
            // into NetworkError.
            throw;
        }
    }

    // Archive and restore requests are bounded by the configured request timeout.
    public Task<StoreLocationArchiveStatus> ArchiveAsync(Guid storeLocationId, CancellationToken cancellationToken = default)
        => SendArchiveMutationAsync(ApiRoutes.ArchiveStoreLocation(storeLocationId), cancellationToken);

    /// <summary>
    /// Restore differs from archive only in its route. Both go through the same token, timeout and
    /// mapping path.
    /// </summary>
    public Task<StoreLocationArchiveStatus> RestoreAsync(Guid storeLocationId, CancellationToken cancellationToken = default)
        => SendArchiveMutationAsync(ApiRoutes.RestoreStoreLocation(storeLocationId), cancellationToken);

    /// <summary>
    /// The body is read only when the status might be a license rejection. Unlike CreateAsync, a
    /// 409 never maps to a duplicate-name status here.
    /// </summary>
    private async Task<StoreLocationArchiveStatus> SendArchiveMutationAsync(string route, CancellationToken cancellationToken)
    {
        string? token = await tokens.GetAccessTokenAsync(cancellationToken);
        // A blank token means no request is sent at all.
        if (string.IsNullOrWhiteSpace(token))
            return StoreLocationArchiveStatus.Unauthorized;

        using HttpRequestMessage request = new(HttpMethod.Post, route);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(options.RequestTimeout);

        try
        {
            using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // 403/409 are only a license rejection when the error code says so;
            // other responses fall through to the generic mapping.
            bool isLicenseRejection = response.StatusCode is System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Conflict;
            // For example, a 403 carrying any other code reaches MapArchiveFailure and maps to
            // Forbidden, and a 409 carrying any other code maps to BusinessRejected.
            if (isLicenseRejection)
                isLicenseRejection = await ReadErrorCodeAsync(response, timeout.Token) == "license_limit_reached";
            // Any 2xx is Success. A 409 without the license code maps to BusinessRejected.
            return isLicenseRejection
                ? StoreLocationArchiveStatus.LicenseLimitReached
                : MapArchiveFailure(response.StatusCode) ?? StoreLocationArchiveStatus.Success;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return StoreLocationArchiveStatus.NetworkError; }
        catch (HttpRequestException) { return StoreLocationArchiveStatus.NetworkError; }
    }

    /// <summary>
    /// Returns the Code property, or null for a JSON null body, malformed JSON, or content the JSON
    /// reader does not support. HttpRequestException and cancellation are not caught here and reach
    /// the callers' own catch blocks.
    /// </summary>
    private static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try { return (await response.Content.ReadFromJsonAsync<StoreLocationErrorResponse>(cancellationToken))?.Code; }
        catch (JsonException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>
    /// Null means success, which covers the whole 2xx range. Redirects and unlisted 4xx codes,
    /// including 409, map to BusinessRejected.
    /// </summary>
    private static StoreLocationArchiveStatus? MapArchiveFailure(HttpStatusCode statusCode) => statusCode switch
    {
        >= HttpStatusCode.OK and < HttpStatusCode.MultipleChoices => null,
        HttpStatusCode.Unauthorized => StoreLocationArchiveStatus.Unauthorized,
        HttpStatusCode.Forbidden => StoreLocationArchiveStatus.Forbidden,
        >= HttpStatusCode.InternalServerError => StoreLocationArchiveStatus.ServerUnavailable,
        _ => StoreLocationArchiveStatus.BusinessRejected,
    };
}
