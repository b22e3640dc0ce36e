/*
 * Immutable results returned for owner PIN lookups and for client email verification, password
 * recovery and password reset; each record pairs a Status value with optional fields that default
 * to null, so a caller can build a result from its status alone.
 */
namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// FailedAttempts starts at 0 and LockedUntilUtc at null unless given; Hash and Salt are arrays, so
/// record equality compares their references, not their bytes.
/// </summary>
public sealed record OrganizationOwnerPinVerifier(
    Guid OrganizationId,
    Guid StoreDeviceId,
    long Version,
    DateTimeOffset UpdatedAtUtc,
    byte[] Hash,
    byte[] Salt,
    int Iterations,
    int FailedAttempts = 0,
    DateTimeOffset? LockedUntilUtc = null);

public sealed record OrganizationOwnerPinGatewayResult(
    OrganizationOwnerPinGatewayStatus Status,
    OrganizationOwnerPinMetadata? Metadata = null,
    OrganizationOwnerPinVerifier? Verifier = null);

public sealed record ClientEmailVerificationRequestResult(
    ClientEmailVerificationRequestStatus Status,
    DateTimeOffset? ExpiresAtUtc = null,
    string? Message = null);

public sealed record ClientEmailVerificationResult(
    ClientEmailVerificationStatus Status,
    DateTimeOffset? EmailVerifiedAtUtc = null,
    string? Message = null);

public sealed record ClientPasswordRecoveryRequestResult(
    ClientPasswordRecoveryRequestStatus Status,
    string? Message = null);

public sealed record ClientPasswordResetResult(
    ClientPasswordResetStatus Status,
    string? Message = null);
