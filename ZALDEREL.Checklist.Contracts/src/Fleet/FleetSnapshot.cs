/*
 * Immutable records describing a fleet snapshot and its server metadata, deserialized strictly
 * through System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Fleet;

/// <summary>
/// Unknown JSON properties make deserialization throw instead of being ignored, here and on the
/// metadata record.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FleetSnapshot(
    Guid SnapshotId,
    DateTimeOffset GeneratedAtUtc,
    string DeploymentId,
    FleetServerMetadata Server,
    FleetOrganization[] Organizations,
    FleetInstallation[] Installations);

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record FleetServerMetadata(
    string ApiVersion,
    string ProtocolVersion,
    string ServerVersion);
