/*
 * Immutable records describing a signed-in client: its session with identity, organization, role
 * and store locations, the outcome of an authentication attempt, access and refresh tokens with
 * their expiry times, and a generic status-plus-value wrapper for gateway calls.
 */
namespace ZALDEREL.Checklist.Application.Models;

using ZALDEREL.Checklist.Domain.Enums;

public sealed record OnlineSession(
    Guid? UserAccountId,
    Guid? EmployeeId,
    Guid? StoreDeviceId,
    RuntimePrincipalType PrincipalType,
    string DisplayName,
    Guid? OrganizationId,
    string OrganizationName,
    EmployeeRole? EmployeeRole,
    PlatformRole PlatformRole,
    IReadOnlyList<OnlineStoreLocation> StoreLocations,
    Guid? SelectedStoreLocationId,
    string? Email = null,
    DateTimeOffset? EmailVerifiedAtUtc = null,
    OrganizationEntitlement? Entitlement = null,
    string? ProductId = null)
{
    /// <summary>
    /// Matches SelectedStoreLocationId against each location's Id; null when nothing is selected or
    /// no location matches, and the first match wins on duplicates.
    /// </summary>
    public OnlineStoreLocation? SelectedStoreLocation => StoreLocations.FirstOrDefault(location => location.Id == SelectedStoreLocationId);

    /// <summary>
    /// A Mirinor account that registered and verified its email but has no organization yet.
    /// </summary>
    public bool IsVerifiedMirinorRegistrant => ProductId == "mirinor"
        && OrganizationId is null
        && PlatformRole == PlatformRole.None
        && EmailVerifiedAtUtc is not null;
}

public sealed record ClientAuthenticationResult(
    ClientAuthenticationStatus Status,
    OnlineSession? Session,
    string? Message = null)
{
    /// <summary>
    /// Depends on Status alone, not on whether Session is set.
    /// </summary>
    public bool IsAuthenticated => Status == ClientAuthenticationStatus.Authenticated;
}

public sealed record ClientTokenSet(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc);

/// <summary>
/// Value defaults to default(T) when only a status is reported.
/// </summary>
public sealed record ClientAuthenticationGatewayResult<T>(
    ClientAuthenticationGatewayStatus Status,
    T? Value = default);
