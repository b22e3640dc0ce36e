using System.Text.Json;
using System.Text.Json.Serialization;
using ZALDEREL.Checklist.Application.Updates;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Infrastructure.Persistence;

namespace ZALDEREL.Checklist.Infrastructure.Updates;

/// <summary>
/// The update policy packaged beside the executable as update-policy.json: manifest address,
/// channel, environment, architecture and the manifest signing key for each key id. Without the
/// file there is no address and no key, so nothing is checked or installed.
/// </summary>
public static class PackagedUpdatePolicy
{
    public const string FileName = "update-policy.json";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    /// <summary>
    /// The data folder is the resolved data directory, so the product's data-directory variable
    /// moves the update files together with the database.
    /// </summary>
    public static UpdateProductIdentity Identity => new(
        ProductProfiles.Current.Id,
        Path.GetFileNameWithoutExtension(ProductProfiles.Current.ExecutableName),
        ProductProfiles.Current.InstallerId + ".Setup.exe",
        ApplicationDataPaths.DataDirectoryPath);

    public static UpdateReleaseGate Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        var policy = File.Exists(path)
            ? JsonSerializer.Deserialize<PolicyFile>(File.ReadAllBytes(path), JsonOptions) ?? throw new InvalidDataException("update_policy_empty")
            : new PolicyFile(Channel: ProductProfiles.Current.UpdateChannel);
        return new(Identity, policy.Environment, policy.Channel, policy.Architecture, policy.ManifestUri, policy.PublicKeys ?? []);
    }

    private sealed record PolicyFile(
        Uri? ManifestUri = null,
        string Channel = "",
        UpdateEnvironment Environment = UpdateEnvironment.Production,
        string Architecture = "",
        Dictionary<string, string>? PublicKeys = null);
}
