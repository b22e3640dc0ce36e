/*
 * Immutable records that carry authentication data in and out: the signed-in session with its
 * accessible store locations, initial owner setup status and input, login credentials, and the
 * result of an email verification request.
 */
namespace ZALDEREL.Checklist.Contracts.Authentication;

using global::System.Text.Json.Serialization;
using ZALDEREL.Checklist.Contracts.Entitlements;

/// <summary>
/// Trailing parameters have null defaults, so callers can omit email, verification time,
/// entitlement and product id.
/// </summary>
public sealed record CurrentSessionResponse(
    Guid UserAccountId,
    Guid? EmployeeId,
    string DisplayName,
    Guid? OrganizationId,
    string? OrganizationName,
    string? EmployeeRole,
    string PlatformRole,
    IReadOnlyList<StoreLocationAccessResponse> StoreLocations,
    string? Email = null,
    DateTimeOffset? EmailVerifiedAtUtc = null,
    OrganizationEntitlementResponse? Entitlement = null,
    string? ProductId = null);

public sealed record StoreLocationAccessResponse(
    Guid Id,
    string Name);

public sealed record InitialOwnerSetupStatusResponse(
    bool IsRequired,
    bool IsEnabled);

public sealed record InitialOwnerSetupRequest(
    string SetupCode,
    string OrganizationName,
    string StoreLocationName,
    string Login,
    string Password);

/// <summary>
/// System.Text.Json throws during deserialization when either property is absent from the JSON,
/// instead of leaving it null.
/// </summary>
public sealed record LoginRequest(
    [property: JsonRequired] string Login,
    [property: JsonRequired] string Password);

public sealed record EmailVerificationRequestResponse(
    string Status,
    string Message,
    DateTimeOffset? ExpiresAtUtc = null);
