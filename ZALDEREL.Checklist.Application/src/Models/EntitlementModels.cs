/*
 * Immutable records for an organization's entitlement state: the configured and effective
 * statuses, trial, active and grace end times, and flags for whether owner and store-device
 * changes are allowed.
 */
using ZALDEREL.Checklist.Contracts.Entitlements;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// Subscription defaults to null when a caller omits it.
/// </summary>
public sealed record OrganizationEntitlement(
    OrganizationEntitlementStatus ConfiguredStatus,
    OrganizationEntitlementStatus EffectiveStatus,
    DateTimeOffset? TrialEndsAtUtc,
    DateTimeOffset? ActiveUntilUtc,
    DateTimeOffset? GraceEndsAtUtc,
    bool OwnerMutationAllowed,
    bool StoreDeviceMutationAllowed,
    SubscriptionSnapshot? Subscription = null);

/// <summary>
/// Pairs a token with a public key and its UTC expiry.
/// </summary>
public sealed record OfflineEntitlementGrant(
    string Token,
    string PublicKey,
    DateTimeOffset ExpiresAtUtc);
