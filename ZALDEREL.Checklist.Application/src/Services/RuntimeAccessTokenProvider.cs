/*
 * Picks the access token source from the current session: a store-device principal uses device
 * authentication, and every other case, including no session at all, uses the human client
 * authentication.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class RuntimeAccessTokenProvider(
    IOnlineSessionContext sessionContext,
    ClientAuthenticationService humanAuthentication,
    IStoreDeviceAuthenticationService deviceAuthentication) : IAccessTokenProvider
{
    public Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
        => sessionContext.Session?.PrincipalType is RuntimePrincipalType.StoreDevice
            ? deviceAuthentication.GetAccessTokenAsync(cancellationToken)
            : humanAuthentication.GetAccessTokenAsync(cancellationToken);
}
