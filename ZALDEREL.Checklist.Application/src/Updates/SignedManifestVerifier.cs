using System.Security.Cryptography;
using System.Text.Json;
using ZALDEREL.Checklist.Contracts.Updates;

namespace ZALDEREL.Checklist.Application.Updates;

/// <summary>
/// Opens a signed manifest envelope: the Payload is the base64 JSON of an UpdateManifest and the
/// Signature the base64 ECDSA P-256 SHA-256 signature of those bytes ("ES256"), made with the key
/// the gate holds for SignatureKeyId. Every failure throws.
/// </summary>
public sealed class SignedManifestVerifier(UpdateReleaseGate gate, TimeProvider clock)
{
    public const string Algorithm = "ES256";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public AuthenticatedUpdate Verify(byte[] envelope)
    {
        var signed = JsonSerializer.Deserialize<SignedUpdateManifest>(envelope, JsonOptions)
            ?? throw new InvalidDataException("update_envelope_empty");
        if (signed.EnvelopeVersion != 1 || signed.Algorithm != Algorithm)
            throw new InvalidDataException("update_envelope_unsupported");
        if (!gate.PublicKeys.TryGetValue(signed.SignatureKeyId, out var publicKey))
            throw new InvalidDataException("update_key_unknown");
        var payload = Convert.FromBase64String(signed.Payload);
        using (var key = ECDsa.Create())
        {
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (!key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256))
                throw new InvalidDataException("update_signature_invalid");
        }

        var manifest = JsonSerializer.Deserialize<UpdateManifest>(payload, JsonOptions)
            ?? throw new InvalidDataException("update_manifest_empty");
        if (manifest.ManifestExpiresAtUtc <= clock.GetUtcNow())
            throw new InvalidDataException("update_manifest_expired");
        if (manifest.ProductId != gate.Identity.ProductId
            || manifest.Channel != gate.Channel
            || !string.Equals(manifest.Environment, gate.Environment.ToString(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(manifest.Architecture, gate.Architecture, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("update_manifest_foreign");
        }

        return new AuthenticatedUpdate(manifest, envelope);
    }

    /// <summary>
    /// Compares releases by major, minor and build only; a missing build counts as 0.
    /// </summary>
    public static Version NormalizeVersion(Version version) =>
        new(version.Major, version.Minor, Math.Max(0, version.Build));
}
