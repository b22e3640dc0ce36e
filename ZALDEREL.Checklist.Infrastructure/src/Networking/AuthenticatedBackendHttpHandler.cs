/*
 * Message handler in the HttpClient pipeline that asks the token provider for an access token
 * before each outgoing request, sets it as a Bearer Authorization header and then hands the
 * request to the inner handler.
 */
using System.Net.Http.Headers;
using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

/// <summary>Добавляет Bearer access-token из защищённой локальной сессии.</summary>
public sealed class AuthenticatedBackendHttpHandler : DelegatingHandler
{
    private readonly IAccessTokenProvider accessTokenProvider;

    public AuthenticatedBackendHttpHandler(IAccessTokenProvider accessTokenProvider)
    {
        this.accessTokenProvider = accessTokenProvider;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var accessToken = await accessTokenProvider.GetAccessTokenAsync(cancellationToken);
        // A null, empty or whitespace token stops the request before it reaches the network, so
        // the caller gets an exception instead of any HTTP response.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new InvalidOperationException("Активная online-сессия отсутствует.");
        }

        // Assigning replaces any Authorization header already on the request.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await base.SendAsync(request, cancellationToken);
    }
}
