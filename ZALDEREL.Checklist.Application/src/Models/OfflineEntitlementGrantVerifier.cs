using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using ZALDEREL.Checklist.Contracts.Entitlements;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// Checks the offline grant a store device keeps for working without the server. The token is
/// "payload.signature", both base64url: the payload is the JSON of a GrantPayload and the
/// signature is ECDSA P-256 with SHA-256 over the payload bytes, made with the key whose
/// SubjectPublicKeyInfo is the grant's base64 PublicKey.
/// </summary>
public static class OfflineEntitlementGrantVerifier
{
    /// <summary>
    /// True only for a grant that is signed, unexpired at now and issued to this organization and
    /// device; the entitlement it carries comes out. Anything else gives false and null.
    /// </summary>
    public static bool TryValidate(
        OfflineEntitlementGrant? grant,
        Guid organizationId,
        Guid storeDeviceId,
        DateTimeOffset now,
        out OrganizationEntitlement? entitlement)
    {
        entitlement = null;
        if (grant is null || grant.ExpiresAtUtc <= now)
            return false;
        var parts = grant.Token.Split('.');
        if (parts.Length != 2)
            return false;
        try
        {
            var payloadBytes = Base64Url.DecodeFromChars(parts[0]);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(grant.PublicKey), out _);
            if (!key.VerifyData(payloadBytes, Base64Url.DecodeFromChars(parts[1]), HashAlgorithmName.SHA256))
                return false;
            var payload = JsonSerializer.Deserialize<GrantPayload>(payloadBytes);
            if (payload?.Entitlement is not { } value
                || payload.OrganizationId != organizationId
                || payload.StoreDeviceId != storeDeviceId
                || payload.ExpiresAtUtc != grant.ExpiresAtUtc
                || !Enum.TryParse<OrganizationEntitlementStatus>(value.ConfiguredStatus, out var configured)
                || !Enum.TryParse<OrganizationEntitlementStatus>(value.EffectiveStatus, out var effective))
            {
                return false;
            }

            entitlement = new OrganizationEntitlement(
                configured,
                effective,
                value.TrialEndsAtUtc,
                value.ActiveUntilUtc,
                value.GraceEndsAtUtc,
                value.OwnerMutationAllowed,
                value.StoreDeviceMutationAllowed,
                value.Subscription);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException or JsonException)
        {
            return false;
        }
    }

    public sealed record GrantPayload(
        Guid OrganizationId,
        Guid StoreDeviceId,
        DateTimeOffset ExpiresAtUtc,
        OrganizationEntitlementResponse Entitlement);
}
