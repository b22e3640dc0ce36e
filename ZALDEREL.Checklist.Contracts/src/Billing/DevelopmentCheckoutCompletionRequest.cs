/*
 * Carries a single success flag for completing a development checkout.
 */
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>
/// Deserialization fails on any unknown JSON property.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DevelopmentCheckoutCompletionRequest(bool Succeeded);
