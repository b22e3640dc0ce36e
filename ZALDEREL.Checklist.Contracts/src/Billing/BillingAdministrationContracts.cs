/*
 * Immutable records hold billing administration data: a request to create a personal discount and
 * its stored row, a request to set the licensed store count, and a webhook reply.
 */
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// System.Text.Json deserialization throws on any JSON property not declared here, so a misspelled
/// field is rejected rather than silently ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PlatformPersonalDiscountCreateRequest(
    string DiscountType,
    long DiscountValue,
    DateTime ValidFromUtc,
    DateTime ValidUntilUtc,
    IReadOnlyList<string> ApplicablePlanIds,
    int RemainingUses,
    bool NextRenewalOnly,
    string InternalReason);

public sealed record PlatformPersonalDiscountRow(
    Guid Id,
    string DiscountType,
    long DiscountValue,
    DateTime ValidFromUtc,
    DateTime ValidUntilUtc,
    int RemainingUses,
    bool NextRenewalOnly,
    string InternalReason,
    DateTime? ConsumedAtUtc);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PlatformLicensedStoreCountRequest(int? LicensedStoreLocationCount, bool Unlimited, string Reason);

/// <summary>
/// EventRecordId is optional and stays null unless a caller supplies it.
/// </summary>
public sealed record BillingWebhookResponse(string Status, Guid? EventRecordId = null);
