/*
 * Immutable records carry store-device outcomes between layers: secure-store binding reads, device
 * identity, access tokens, activation credentials and codes, and generic gateway results. Most
 * pair a status enum with optional payloads, so callers check Status before trusting Binding,
 * Device or Value.
 */
using ZALDEREL.Checklist.Contracts;

namespace ZALDEREL.Checklist.Application.Models;

public sealed record SecureStoreDeviceBindingReadResult(
    SecureStoreDeviceBindingReadStatus Status,
    StoreDeviceBinding? Binding = null)
{
    /// <summary>
    /// Both shared instances leave Binding null; a read that finds a binding must use the
    /// constructor to carry it.
    /// </summary>
    public static SecureStoreDeviceBindingReadResult Missing { get; } = new(SecureStoreDeviceBindingReadStatus.NotFound);

    public static SecureStoreDeviceBindingReadResult Corrupted { get; } = new(SecureStoreDeviceBindingReadStatus.Corrupt);
}

public sealed record StoreDeviceIdentity(
    Guid StoreDeviceId,
    Guid OrganizationId,
    string OrganizationName,
    Guid StoreLocationId,
    string StoreLocationName,
    bool IsActive,
    OrganizationEntitlement? Entitlement = null);

/// <summary>
/// Entitlement and OfflineGrant stay null unless supplied.
/// </summary>
public sealed record StoreDeviceAccessToken(
    string Token,
    DateTimeOffset ExpiresAtUtc,
    OrganizationEntitlement? Entitlement = null,
    OfflineEntitlementGrant? OfflineGrant = null);

public sealed record StoreDeviceActivationCredentials(
    Guid StoreDeviceId,
    Guid StoreLocationId,
    string DeviceSecret);

public sealed record StoreDeviceResult(
    StoreDeviceStatus Status,
    StoreDeviceIdentity? Device = null,
    string? Message = null)
{
    /// <summary>
    /// Offline and restricted offline sessions count as authenticated alongside Authenticated;
    /// every other status reports false, even when Device is set.
    /// </summary>
    public bool IsAuthenticated => Status is StoreDeviceStatus.Authenticated or StoreDeviceStatus.AuthenticatedOffline or StoreDeviceStatus.RestrictedOffline;
}

/// <summary>
/// Value defaults to null for reference types or zero for value types when not supplied, so read it
/// only after checking Status.
/// </summary>
public sealed record StoreDeviceGatewayResult<T>(
    StoreDeviceGatewayStatus Status,
    T? Value = default!);

public sealed record StoreDeviceActivationCode(string Value, DateTimeOffset ExpiresAtUtc);
