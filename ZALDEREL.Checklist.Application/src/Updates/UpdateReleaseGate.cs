namespace ZALDEREL.Checklist.Application.Updates;

/// <summary>
/// What an update is checked against: the product it belongs to and where it lives on this PC.
/// </summary>
public sealed record UpdateProductIdentity(
    string ProductId,
    string ApplicationIdentity,
    string InstallerFileName,
    string DataFolder);

/// <summary>
/// The packaged update policy. Without a manifest address and at least one signing key, nothing
/// is checked or installed.
/// </summary>
public sealed class UpdateReleaseGate(
    UpdateProductIdentity identity,
    UpdateEnvironment environment,
    string channel,
    string architecture,
    Uri? manifestUri,
    IReadOnlyDictionary<string, string> publicKeys)
{
    public UpdateProductIdentity Identity { get; } = identity;

    public UpdateEnvironment Environment { get; } = environment;

    public string Channel { get; } = channel;

    public string Architecture { get; } = architecture;

    public Uri? ManifestUri { get; } = manifestUri;

    /// <summary>
    /// Base64 SubjectPublicKeyInfo of each manifest signing key, by key id.
    /// </summary>
    public IReadOnlyDictionary<string, string> PublicKeys { get; } = publicKeys;

    public bool CanCheck => ManifestUri is not null && PublicKeys.Count > 0;

    public bool CanInstall => CanCheck;
}

public sealed record AuthenticatedUpdate(ZALDEREL.Checklist.Contracts.Updates.UpdateManifest Manifest, byte[] EnvelopeBytes);

public sealed record UpdateDecision(UpdateStatus Status, AuthenticatedUpdate? Update = null);
