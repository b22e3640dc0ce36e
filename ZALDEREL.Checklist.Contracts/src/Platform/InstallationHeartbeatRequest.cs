/*
 * Heartbeat payload sent by an installation; the product id defaults to unknown.
 */
namespace ZALDEREL.Checklist.Contracts.Platform;

using global::System.Text.Json.Serialization;
using ZALDEREL.Checklist.Contracts.Telemetry;

/// <summary>
/// Unmapped JSON properties fail deserialization, and a null Technical is omitted when writing.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record InstallationHeartbeatRequest(
    Guid InstallationId,
    string AppVersion,
    string ProductId = ProductIdentifiers.Unknown,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ClientTechnicalSnapshot? Technical = null);
