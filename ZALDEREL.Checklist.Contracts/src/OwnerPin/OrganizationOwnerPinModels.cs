/*
 * Immutable records for an organization owner PIN: requests carrying a plain PIN to set or check,
 * a boolean check result, and metadata.
 */
using System;

namespace ZALDEREL.Checklist.Contracts.OwnerPin;

public sealed record OrganizationOwnerPinMetadataResponse(
    bool IsConfigured,
    long Version,
    DateTimeOffset? UpdatedAtUtc);

public sealed record SetOrganizationOwnerPinRequest(string Pin);

public sealed record VerifyOrganizationOwnerPinRequest(string Pin);

public sealed record VerifyOrganizationOwnerPinResponse(bool IsValid);

/// <summary>
/// Repeats the metadata fields and adds the organization id and the stored hash, salt and iteration
/// count.
/// </summary>
public sealed record OrganizationOwnerPinVerifierResponse(
    Guid OrganizationId,
    bool IsConfigured,
    long Version,
    DateTimeOffset? UpdatedAtUtc,
    string Hash,
    string Salt,
    int Iterations);
