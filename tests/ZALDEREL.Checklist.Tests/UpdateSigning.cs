/*
 * Supplies a P-256 key made by the test, a release gate that trusts its public key under the id
 * "k1", manifests with adjustable revision, size and hash, and signed envelopes around them.
 * FixedClock is a TimeProvider whose current time and local zone are settable values.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Updates;
using ZALDEREL.Checklist.Contracts.Updates;

namespace ZALDEREL.Checklist.Tests;

/// <summary>
/// A signing key made by the test, the gate that trusts it, and manifests signed with it.
/// </summary>
internal sealed class UpdateSigning : IDisposable
{
    /// <summary>
    /// Manifests are valid from one day before this instant to seven days after it.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 12, 13, 10, 0, 0, TimeSpan.Zero);
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Without a root the gate uses the product folder name; the tests pass a temp folder instead.
    /// </summary>
    public UpdateReleaseGate Gate(string? root = null) => new(
        new UpdateProductIdentity("zalderel-checklist", "ZALDEREL.Checklist.App", "setup.exe", root ?? "ZALDEREL.Checklist"),
        UpdateEnvironment.Production,
        "stable",
        "x64",
        new Uri("https://updates.invalid/manifest.json"),
        new Dictionary<string, string> { ["k1"] = Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()) });

    /// <summary>
    /// The defaults give revision 7, a size of 4 bytes and an empty hash.
    /// </summary>
    public static UpdateManifest Manifest(int revision = 7, long size = 4, string sha256 = "") => new(
        1, "zalderel-checklist", "stable", "1.2.0", revision, "release-" + revision, "1.0.0", 1, "x64",
        new Uri("https://updates.invalid/setup.exe"), size, sha256, "PUBLISHER", "notes", false,
        Now.AddDays(-1), Now.AddDays(7), "setup.exe", "ZALDEREL.Checklist.App", "ZALDEREL.Checklist", "Production");

    public byte[] Envelope(UpdateManifest manifest, Func<byte[], byte[]>? tamper = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest);
        // The signature is ECDSA with SHA-256 over the serialized manifest bytes.
        var signature = _key.SignData(payload, HashAlgorithmName.SHA256);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedUpdateManifest(
            1, "ES256", "k1", Convert.ToBase64String(tamper?.Invoke(payload) ?? payload), Convert.ToBase64String(signature)));
    }

    public void Dispose() => _key.Dispose();
}

/// <summary>
/// GetUtcNow returns the settable Now, and LocalTimeZone defaults to UTC.
/// </summary>
internal sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now { get; set; } = now;

    public override DateTimeOffset GetUtcNow() => Now;

    public TimeZoneInfo Zone { get; set; } = TimeZoneInfo.Utc;

    public override TimeZoneInfo LocalTimeZone => Zone;
}
