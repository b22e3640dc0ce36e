/*
 * Drives the anonymous first-run owner setup against the backend without any access token.
 * GetAvailabilityAsync asks whether setup is required and enabled, and CreateAsync submits the
 * setup code together with the organization, store location and owner credentials. Both methods
 * turn timeouts, connection errors and unexpected statuses into status values instead of throwing,
 * while cancellation by the caller still propagates. Both bound the call with the configured
 * RequestTimeout through a linked token source.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.Authentication;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

/// <summary>Клиент anonymous-кода развёртывания; Desktop не получает ни постоянного ключа, ни backend-аккаунта.</summary>
public sealed class HttpInitialOwnerSetupService:IInitialOwnerSetupService
{
    private readonly HttpClient _httpClient;
    private readonly BackendClientOptions _options;
    public HttpInitialOwnerSetupService(HttpClient httpClient,BackendClientOptions options)=>(_httpClient,_options)=(httpClient,options);

    public async Task<InitialOwnerSetupAvailability>GetAvailabilityAsync(CancellationToken cancellationToken=default)
    {
        using var timeoutSource=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeoutSource.CancelAfter(_options.RequestTimeout);
        try{using var response=await _httpClient.GetAsync("/api/setup/owner",timeoutSource.Token);
            // A 404 is not treated as a failure: the result is Available with both flags false,
            // unlike other error statuses.
            if(response.StatusCode==HttpStatusCode.NotFound)return new(InitialOwnerSetupAvailabilityStatus.Available,false,false);
            // Any other non-success status, such as 500 or 401, becomes Unavailable rather than
            // Failed.
            if(!response.IsSuccessStatusCode)return new(InitialOwnerSetupAvailabilityStatus.Unavailable,false,false);
            var status=await response.Content.ReadFromJsonAsync<InitialOwnerSetupStatusResponse>(timeoutSource.Token);
            // A JSON null body, or malformed JSON caught below, yields Failed; otherwise both
            // flags come straight from the response.
            return status is null?new(InitialOwnerSetupAvailabilityStatus.Failed,false,false):new(InitialOwnerSetupAvailabilityStatus.Available,status.IsRequired,status.IsEnabled);
        }catch(OperationCanceledException)when(!cancellationToken.IsCancellationRequested){return new(InitialOwnerSetupAvailabilityStatus.Unavailable,false,false);}
        catch(HttpRequestException){return new(InitialOwnerSetupAvailabilityStatus.Unavailable,false,false);}
        catch(JsonException){return new(InitialOwnerSetupAvailabilityStatus.Failed,false,false);}
    }

    /// <summary>
    /// No response body is read, so only the status code decides the result and malformed content
    /// cannot fail the call.
    /// </summary>
    public async Task<InitialOwnerSetupCreationResult>CreateAsync(string setupCode,string organizationName,string storeLocationName,string login,string password,CancellationToken cancellationToken=default)
    {
        using var timeoutSource=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeoutSource.CancelAfter(_options.RequestTimeout);
        try{using var response=await _httpClient.PostAsJsonAsync("/api/setup/owner",new InitialOwnerSetupRequest(setupCode,organizationName,storeLocationName,login,password),timeoutSource.Token);
            // Only 204 counts as Created; a 200 or 201 falls to the default arm and reports
            // Unavailable, as server errors do.
            return response.StatusCode switch
            {
                HttpStatusCode.NoContent=>new(InitialOwnerSetupCreationStatus.Created),
                HttpStatusCode.Unauthorized=>new(InitialOwnerSetupCreationStatus.InvalidCode),
                HttpStatusCode.Conflict=>new(InitialOwnerSetupCreationStatus.Busy),
                HttpStatusCode.BadRequest=>new(InitialOwnerSetupCreationStatus.Rejected),
                _=>new(InitialOwnerSetupCreationStatus.Unavailable)
            };
        }catch(OperationCanceledException)when(!cancellationToken.IsCancellationRequested){return new(InitialOwnerSetupCreationStatus.Unavailable);}
        catch(HttpRequestException){return new(InitialOwnerSetupCreationStatus.Unavailable);}
    }
}
