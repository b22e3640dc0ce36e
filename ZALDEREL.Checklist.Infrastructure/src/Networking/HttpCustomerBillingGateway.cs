/*
 * Calls the backend billing API for the signed-in owner: listing plans, pricing a quote, starting
 * and reading checkouts, reading history and completing a development checkout. Every public
 * method goes through Send, which fetches an access token, attaches it as a Bearer header,
 * serializes any body as JSON and applies the configured request timeout. Failures surface as
 * CustomerBillingException carrying an HTTP status, and only the checkout lookup by id turns one
 * of them, 404, into a null result.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Contracts.Billing;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

public sealed class HttpCustomerBillingGateway : ZALDEREL.Checklist.Application.Abstractions.ICustomerBillingGateway
{
    private readonly HttpClient http; private readonly BackendClientOptions options; private readonly IAccessTokenProvider tokens;

    public HttpCustomerBillingGateway(HttpClient http, BackendClientOptions options, IAccessTokenProvider tokens) => (this.http, this.options, this.tokens)=(http,options,tokens);
    /// <summary>
    /// The response is deserialized as an array, and that array is returned as the read-only list.
    /// </summary>
    public async Task<IReadOnlyList<BillingPlanOffer>> PlansAsync(CancellationToken ct=default)=>await Send<BillingPlanOffer[]>(HttpMethod.Get, "/api/billing/plans", null, ct);
    public Task<BillingPriceQuote> QuoteAsync(BillingQuoteRequest request, CancellationToken ct=default)=>Send<BillingPriceQuote>(HttpMethod.Post, "/api/billing/quote", request, ct);
    public Task<BillingCheckoutResponse> CheckoutAsync(BillingCheckoutRequest request, CancellationToken ct=default)=>Send<BillingCheckoutResponse>(HttpMethod.Post, "/api/billing/checkout", request, ct);
    /// <summary>
    /// A 404 means no such checkout and yields null; any other CustomerBillingException still
    /// propagates to the caller.
    /// </summary>
    public async Task<BillingCheckoutDetails?> CheckoutAsync(Guid id, CancellationToken ct=default){ try{return await Send<BillingCheckoutDetails>(HttpMethod.Get, BillingRoutes.CheckoutById(id), null, ct);}catch(CustomerBillingException error) when(error.StatusCode==HttpStatusCode.NotFound){return null;} }
    public Task<BillingCustomerSummary> SummaryAsync(CancellationToken ct=default)=>Send<BillingCustomerSummary>(HttpMethod.Get, "/api/billing/history", null, ct);
    public Task<BillingCheckoutDetails> CompleteDevelopmentAsync(Guid id, bool succeeded, CancellationToken ct=default)=>Send<BillingCheckoutDetails>(HttpMethod.Post, BillingRoutes.DevelopmentComplete(id), new DevelopmentCheckoutCompletionRequest(succeeded), ct);

    private async Task<T> Send<T>(HttpMethod method, string route, object? body, CancellationToken ct)
    {
        string? token=await tokens.GetAccessTokenAsync(ct);
        // The token is checked before any request is built, so a blank or missing token fails as
        // Unauthorized without touching the network.
        if(string.IsNullOrWhiteSpace(token))throw new CustomerBillingException(HttpStatusCode.Unauthorized,"Сессия владельца завершена. Войдите снова.");
        // The route is relative, so the injected HttpClient needs a BaseAddress for the request to
        // be sent.
        using var request=new HttpRequestMessage(method,route);
        try{
            request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
            if(body is not null)request.Content=JsonContent.Create(body);
            // The linked source fires on either the caller's token or RequestTimeout, whichever
            // comes first; the filtered catch below checks the caller's token to tell them apart,
            // so only the timeout becomes RequestTimeout and caller cancellation propagates
            // unchanged.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(options.RequestTimeout);
            // Connection failures raised as HttpRequestException are reported as
            // ServiceUnavailable.
            try{
                // ResponseHeadersRead returns once the headers arrive, and the body is then read
                // under the same linked timeout.
                using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
                if(!response.IsSuccessStatusCode){
                    string? message=null;
                    // The error body is read as a flat string dictionary and only its message
                    // entry is used; if that entry is absent, the generic text below is used, and
                    // the server status is kept either way.
                    try{var error=await response.Content.ReadFromJsonAsync<Dictionary<string,string>>(timeout.Token);message=error?.GetValueOrDefault("message");}catch(JsonException){/* некорректный рукописный ответ не должен скрывать основной статус */}
                    throw new CustomerBillingException(response.StatusCode, message ?? "Не удалось выполнить операцию оплаты.");
                }
                // A body that deserializes to null, such as a literal JSON null, is raised as an
                // error with the success status code rather than returned.
                return await response.Content.ReadFromJsonAsync<T>(timeout.Token) ?? throw new CustomerBillingException(response.StatusCode,"Сервер вернул пустой ответ.");
            }catch(OperationCanceledException) when(!ct.IsCancellationRequested){throw new CustomerBillingException(HttpStatusCode.RequestTimeout,"Сервер не ответил вовремя.");}
            catch(HttpRequestException){throw new CustomerBillingException(HttpStatusCode.ServiceUnavailable,"Нет связи с сервером оплаты.");}
        }finally{request.Dispose();}
    }
}

/// <summary>
/// Carries either the server's status or a locally chosen one (Unauthorized, RequestTimeout,
/// ServiceUnavailable), so callers can branch on it as the lookup by id does for NotFound.
/// </summary>
public sealed class CustomerBillingException(HttpStatusCode statusCode,string message):Exception(message){public HttpStatusCode StatusCode{get;}=statusCode;}
