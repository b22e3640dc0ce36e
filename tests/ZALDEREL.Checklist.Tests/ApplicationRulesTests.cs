/*
 * Checks application rules without I/O. A signed update manifest is accepted only while unexpired
 * and with the product, channel, environment and architecture that UpdateSigning builds. An
 * offline entitlement grant counts only for its own device, before its expiry and under its own
 * key. Brand profiles and metric settings are validated too, and Grant signs each payload with a
 * fresh P-256 key, so every call yields a different key.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Branding;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Application.Updates;
using ZALDEREL.Checklist.Contracts.Entitlements;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Tests;

public sealed class ApplicationRulesTests
{
    [Fact]
    public void SignedManifestPassesWithTheGatesKey()
    {
        using var signing = new UpdateSigning();
        var verifier = new SignedManifestVerifier(signing.Gate(), new FixedClock(UpdateSigning.Now));

        var update = verifier.Verify(signing.Envelope(UpdateSigning.Manifest(revision: 9)));

        Assert.Equal(9, update.Manifest.BuildRevision);
        Assert.Equal(new Version(1, 2, 0), SignedManifestVerifier.NormalizeVersion(new Version(1, 2)));
        Assert.Equal(new Version(1, 2, 3), SignedManifestVerifier.NormalizeVersion(new Version(1, 2, 3, 44)));
    }

    [Theory]
    [InlineData("expired")]
    [InlineData("product")]
    [InlineData("channel")]
    [InlineData("environment")]
    [InlineData("architecture")]
    public void SignedManifestIsRefusedWhenExpiredOrForeign(string change)
    {
        using var signing = new UpdateSigning();
        var manifest = UpdateSigning.Manifest();
        // Each case changes one field of an otherwise valid manifest, so the InvalidDataException
        // can come only from that field; expiry one second before the fixed clock is already
        // enough to refuse it.
        manifest = change switch
        {
            "expired" => manifest with { ManifestExpiresAtUtc = UpdateSigning.Now.AddSeconds(-1) },
            "product" => manifest with { ProductId = "mirinor" },
            "channel" => manifest with { Channel = "beta" },
            "environment" => manifest with { Environment = "Staging" },
            "architecture" => manifest with { Architecture = "arm64" },
            _ => manifest
        };
        var verifier = new SignedManifestVerifier(signing.Gate(), new FixedClock(UpdateSigning.Now));

        Assert.Throws<InvalidDataException>(() => verifier.Verify(signing.Envelope(manifest)));
    }

    [Fact]
    public void OfflineGrantGivesItsEntitlementOnlyToItsDeviceWhileUnexpired()
    {
        var organization = Guid.NewGuid();
        var device = Guid.NewGuid();
        var now = new DateTimeOffset(2026, 12, 13, 9, 0, 0, TimeSpan.Zero);
        var grant = Grant(organization, device, now.AddDays(3));

        Assert.True(OfflineEntitlementGrantVerifier.TryValidate(grant, organization, device, now, out var entitlement));
        Assert.Equal(OrganizationEntitlementStatus.Active, entitlement!.EffectiveStatus);
        Assert.True(entitlement.StoreDeviceMutationAllowed);

        Assert.False(OfflineEntitlementGrantVerifier.TryValidate(grant, organization, Guid.NewGuid(), now, out _));
        // Validating at exactly the expiry instant fails, so a grant is valid only strictly before
        // its expiry.
        Assert.False(OfflineEntitlementGrantVerifier.TryValidate(grant, organization, device, now.AddDays(3), out _));
        Assert.False(OfflineEntitlementGrantVerifier.TryValidate(null, organization, device, now, out _));
        // The forged token keeps this grant's payload but takes its signature from a second grant;
        // both payloads serialize the same values, yet the second was signed by a different fresh
        // key, so the check against this grant's public key must fail.
        var forged = grant with { Token = grant.Token.Split('.')[0] + "." + Grant(organization, device, now.AddDays(3)).Token.Split('.')[1] };
        Assert.False(OfflineEntitlementGrantVerifier.TryValidate(forged, organization, device, now, out var none));
        Assert.Null(none);
    }

    [Fact]
    public void BrandValidatorAcceptsProductDefaultsAndCollectsEveryError()
    {
        Assert.True(BrandProfileValidator.Validate(BrandingDefaults.CreateProfile(), ["mirinor-dark"]).IsValid);
        Assert.True(BrandProfileValidator.Validate(ProductBrandingDefaults.Create(ProductProfiles.Zalderel)).IsValid);

        // Three fields are broken at once and three errors are expected, so the validator gathers
        // every fault instead of stopping at the first.
        var broken = BrandingDefaults.CreateProfile() with { BrandId = "-bad", BrandVersion = 0, DefaultThemeId = "other" };
        var result = BrandProfileValidator.Validate(broken, ["mirinor-dark"]);

        Assert.Equal(3, result.Errors.Count);
        Assert.False(BrandProfileValidator.IsSafeRelativeAssetPath("../logo.png"));
        Assert.True(BrandProfileValidator.IsSafeRelativeAssetPath("assets/logo.png"));
    }

    [Fact]
    public void MetricValidationChecksConfigurationAndAnswers()
    {
        // The first argument is limited in length (33 characters fail), the third may not be below
        // the second (10 then 1 fails), and the fourth passes at 2000 but fails at 4001.
        Assert.Null(MetricTaskValidation.ValidateConfiguration("кг", 0, 10, 2000));
        Assert.NotNull(MetricTaskValidation.ValidateConfiguration(new string('x', 33), null, null, 2000));
        Assert.NotNull(MetricTaskValidation.ValidateConfiguration(null, 10, 1, 2000));
        Assert.NotNull(MetricTaskValidation.ValidateConfiguration(null, null, null, 4001));

        Assert.Null(MetricTaskValidation.ValidateNumber(2.5m, true, 0, 10, "кг"));
        Assert.NotNull(MetricTaskValidation.ValidateNumber(-1, true, 0, null, null));
        Assert.NotNull(MetricTaskValidation.ValidateNumber(11, true, null, 10, null));
    }

    private static OfflineEntitlementGrant Grant(Guid organization, Guid device, DateTimeOffset expires)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = JsonSerializer.SerializeToUtf8Bytes(new OfflineEntitlementGrantVerifier.GrantPayload(
            organization, device, expires,
            new OrganizationEntitlementResponse("Active", "Active", null, expires, null, true, true)));
        // The token is Base64Url(payload) + "." + Base64Url(signature), the signature being ECDSA
        // with SHA-256 over the payload bytes; the public key goes along as Base64
        // SubjectPublicKeyInfo.
        var token = Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(key.SignData(payload, HashAlgorithmName.SHA256));
        return new OfflineEntitlementGrant(token, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), expires);
    }
}
