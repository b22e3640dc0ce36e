/*
 * Request and response records for simulating a billing action, optionally replaying an earlier
 * event.
 */
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// Unknown JSON properties make deserialization throw instead of being silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DevelopmentBillingSimulationRequest(
    string Action,
    string? Plan = null,
    string ProductId = "mirinor",
    Guid? ReplayEventId = null);

public sealed record DevelopmentBillingSimulationResponse(
    string Status,
    Guid? EventRecordId,
    string Message);
