/*
 * Session result with token type, access token and expiry, plus an optional entitlement and
 * offline grant.
 */
using ZALDEREL.Checklist.Contracts.Entitlements;

namespace ZALDEREL.Checklist.Contracts.DeviceProvisioning;

public sealed record StoreDeviceSessionResponse(
    string TokenType,
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    OrganizationEntitlementResponse? Entitlement = null,
    OfflineEntitlementGrantResponse? OfflineGrant = null);
