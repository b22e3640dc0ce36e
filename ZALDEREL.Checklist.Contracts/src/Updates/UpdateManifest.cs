/*
 * Immutable record describing one release: product, channel and version, minimum supported version
 * and protocol, download location with expected size and SHA-256 hash, installer identities, and
 * publish and expiry times.
 */
using System;

namespace ZALDEREL.Checklist.Contracts.Updates;

/// <summary>
/// As a positional record, two manifests compare equal only when every listed value matches.
/// </summary>
public sealed record UpdateManifest(
    int SchemaVersion,
    string ProductId,
    string Channel,
    string PublicVersion,
    int BuildRevision,
    string ReleaseId,
    string MinimumSupportedVersion,
    int MinimumCompatibleApiProtocol,
    string Architecture,
    Uri DownloadUrl,
    long FileSize,
    string SHA256,
    string PublisherIdentity,
    string ReleaseNotes,
    bool Mandatory,
    DateTimeOffset PublishedAtUtc,
    DateTimeOffset ManifestExpiresAtUtc,
    string InstallerFileName,
    string ApplicationIdentity,
    string InstallerAppId,
    string Environment);
