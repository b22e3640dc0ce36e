/*
 * Immutable response records for an organization's entitlement state and for an offline
 * entitlement grant.
 */
namespace ZALDEREL.Checklist.Contracts.Entitlements;

/// <summary>
/// The three deadlines may be null, and Subscription defaults to null, so callers may leave it out.
/// </summary>
public sealed record OrganizationEntitlementResponse(
    string ConfiguredStatus,
    string EffectiveStatus,
    DateTimeOffset? TrialEndsAtUtc,
    DateTimeOffset? ActiveUntilUtc,
    DateTimeOffset? GraceEndsAtUtc,
    bool OwnerMutationAllowed,
    bool StoreDeviceMutationAllowed,
    SubscriptionSnapshot? Subscription = null);

public sealed record OfflineEntitlementGrantResponse(
    string Token,
    string PublicKey,
    DateTimeOffset ExpiresAtUtc);
