/*
 * Reads, sets and verifies the organization-wide owner PIN through the backend, and fetches the
 * verifier data used to check a PIN on a device. Every public method delegates to SendAsync, which
 * attaches the current access token, applies the configured timeout and turns each HTTP outcome
 * into an OrganizationOwnerPinGatewayStatus. The public methods then reshape the returned DTO:
 * metadata for the owner routes, a verifier built from base64 hash and salt for the device route,
 * and a plain Success or InvalidPin for verification. Results with a non-Success status carry no
 * metadata or verifier.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.OwnerPin;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

/// <summary>Единственный адаптер общего PIN-кода организации; не выводит HTTP-статус за границу Application.</summary>
public sealed class HttpOrganizationOwnerPinGateway:IOrganizationOwnerPinGateway
{
    private readonly HttpClient _httpClient;
    private readonly BackendClientOptions _options;
    private readonly IAccessTokenProvider _accessTokenProvider;

    public HttpOrganizationOwnerPinGateway(HttpClient httpClient,BackendClientOptions options,IAccessTokenProvider accessTokenProvider)
        =>(_httpClient,_options,_accessTokenProvider)=(httpClient,options,accessTokenProvider);
    /// <summary>
    /// Metadata is mapped only when SendAsync returned a value, which happens only on Success;
    /// every other status comes back without metadata.
    /// </summary>
    public async Task<OrganizationOwnerPinGatewayResult>GetMetadataAsync(CancellationToken cancellationToken=default)
    {var (status,response)=await SendAsync<OrganizationOwnerPinMetadataResponse>(HttpMethod.Get,"/api/owner/owner-pin",null,cancellationToken);return response is null?new(status):new(status,new(response.IsConfigured,response.Version,response.UpdatedAtUtc));}
    /// <summary>
    /// PUT sends the new PIN and expects the updated metadata back; through SendAsync a 400 reply
    /// becomes InvalidPin and a 429 becomes Locked.
    /// </summary>
    public async Task<OrganizationOwnerPinGatewayResult>SetAsync(string pin,CancellationToken cancellationToken=default)
    {var (status,response)=await SendAsync<OrganizationOwnerPinMetadataResponse>(HttpMethod.Put,"/api/owner/owner-pin",new SetOrganizationOwnerPinRequest(pin),cancellationToken);return response is null?new(status):new(status,new(response.IsConfigured,response.Version,response.UpdatedAtUtc));}
    /// <summary>
    /// deviceId is not sent to the backend; it is only copied into the verifier built below.
    /// </summary>
    public async Task<OrganizationOwnerPinGatewayResult>GetVerifierAsync(Guid deviceId,CancellationToken cancellationToken=default)
    {
        var(status,response)=await SendAsync<OrganizationOwnerPinVerifierResponse>(HttpMethod.Get,"/api/device/owner-pin/verifier",null,cancellationToken);
        if(response is null)return new(status);
        // Metadata is built before the configured check, so an unconfigured PIN still reports its
        // version and timestamp.
        var metadata=new OrganizationOwnerPinMetadata(response.IsConfigured,response.Version,response.UpdatedAtUtc);
        // An unconfigured PIN returns Success with metadata and no verifier, so the completeness
        // checks below apply only when IsConfigured is true; for example, IsConfigured true with
        // Version 0 ends as Unavailable.
        if(!response.IsConfigured)return new(status,metadata);
        // Частично заполненный verifier хуже явной ошибки.
        if(response.OrganizationId==Guid.Empty||response.UpdatedAtUtc is null||response.Version<1||response.Hash is null||response.Salt is null)return new(OrganizationOwnerPinGatewayStatus.Unavailable);
        // Hash and Salt must be valid base64; a FormatException discards the metadata too and
        // returns Unavailable.
        try{return new(status,metadata,new(response.OrganizationId,deviceId,response.Version,response.UpdatedAtUtc.Value,Convert.FromBase64String(response.Hash),Convert.FromBase64String(response.Salt),response.Iterations,0,null));}
        catch(FormatException){return new(OrganizationOwnerPinGatewayStatus.Unavailable);}
    }
    /// <summary>
    /// A Success response with IsValid false or missing becomes InvalidPin, the same status a
    /// 400 produces.
    /// </summary>
    public async Task<OrganizationOwnerPinGatewayResult>VerifyAsync(string pin,CancellationToken cancellationToken=default)
    {var (status,response)=await SendAsync<VerifyOrganizationOwnerPinResponse>(HttpMethod.Post,"/api/device/owner-pin/verify",new VerifyOrganizationOwnerPinRequest(pin),cancellationToken);return status!=OrganizationOwnerPinGatewayStatus.Success?new(status):new(response?.IsValid==true?OrganizationOwnerPinGatewayStatus.Success:OrganizationOwnerPinGatewayStatus.InvalidPin);}

    /// <summary>
    /// Maps every outcome to a status, and Value is non-null only with Success. A missing token
    /// returns Unavailable without sending a request.
    /// </summary>
    private async Task<(OrganizationOwnerPinGatewayStatus Status,T? Value)>SendAsync<T>(HttpMethod method,string route,object? body,CancellationToken cancellationToken)
    {
        // The caller's token reaches the token provider before the timeout source exists, so
        // getting the token is not bounded by RequestTimeout.
        string? token=await _accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        if(string.IsNullOrWhiteSpace(token))return(OrganizationOwnerPinGatewayStatus.Unavailable,default);
        // Content is attached only when a body is given, so the GET routes send none.
        using var request=new HttpRequestMessage(method,route);request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);if(body is not null)request.Content=JsonContent.Create(body);
        // Caller cancellation propagates; the local timeout, connection errors and malformed JSON
        // all become Unavailable.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(_options.RequestTimeout);
        // ResponseHeadersRead returns at the headers, and the body is read separately under the
        // same linked timeout.
        try{using var response=await _httpClient.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
            // These checks run before the generic failure test; a 404 means Unavailable,
            // not a missing PIN.
            if(response.StatusCode==HttpStatusCode.NotFound)return(OrganizationOwnerPinGatewayStatus.Unavailable,default);
            // 401 and 403 are not told apart; both become Forbidden.
            if(response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)return(OrganizationOwnerPinGatewayStatus.Forbidden,default);
            // A 429 becomes Locked, which keeps throttling separate from a wrong PIN.
            if(response.StatusCode==HttpStatusCode.TooManyRequests)return(OrganizationOwnerPinGatewayStatus.Locked,default);
            // Every 400 on any route maps to InvalidPin, including a rejected PUT from SetAsync.
            if(response.StatusCode==HttpStatusCode.BadRequest)return(OrganizationOwnerPinGatewayStatus.InvalidPin,default);
            // The remaining non-2xx codes, such as 500 or 409, fall back to Unavailable.
            if(!response.IsSuccessStatusCode)return(OrganizationOwnerPinGatewayStatus.Unavailable,default);
            var value=await response.Content.ReadFromJsonAsync<T>(timeout.Token);
            // A literal JSON null body counts as Unavailable, which keeps the rule that a Success
            // result always carries a value.
            return value is null?(OrganizationOwnerPinGatewayStatus.Unavailable,default):(OrganizationOwnerPinGatewayStatus.Success,value);
        }catch(OperationCanceledException)when(!cancellationToken.IsCancellationRequested){return(OrganizationOwnerPinGatewayStatus.Unavailable,default);}
        catch(HttpRequestException){return(OrganizationOwnerPinGatewayStatus.Unavailable,default);}
        catch(JsonException){return(OrganizationOwnerPinGatewayStatus.Unavailable,default);}
    }
}
