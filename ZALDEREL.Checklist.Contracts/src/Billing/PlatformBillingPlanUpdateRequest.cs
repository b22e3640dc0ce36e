using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// Изменение тарифа.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PlatformBillingPlanUpdateRequest(
    long UnitPriceMinor,
    bool IsActive,
    string Reason);
