/*
 * Posts an installation heartbeat with the given Bearer token and reports only whether the backend
 * answered with a success status.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Contracts.Platform;

namespace ZALDEREL.Checklist.Infrastructure.Networking;

public sealed class HttpInstallationTelemetryTransport(HttpClient client):IInstallationTelemetryTransport
{
    /// <summary>
    /// No timeout or exception handling is applied here, so cancellation and connection errors
    /// reach the caller, and the response body is never read.
    /// </summary>
    public async Task<bool>SendAsync(InstallationHeartbeatRequest request,string accessToken,CancellationToken ct)
    {
        using var message=new HttpRequestMessage(HttpMethod.Post,"/api/installations/heartbeat"){Content=JsonContent.Create(request)};
        message.Headers.Authorization=new AuthenticationHeaderValue("Bearer",accessToken);
        using var response=await client.SendAsync(message,HttpCompletionOption.ResponseHeadersRead,ct);
        return response.IsSuccessStatusCode;
    }
}
