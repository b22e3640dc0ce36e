/*
 * Keeps one active brand profile per organization on disk and remembers which organization was
 * activated last. A load follows the last-active pointer to an organization, then that
 * organization's active pointer to a version folder, and validates the profile found there.
 * Staging validates first, then writes the profile, swaps the folders, rewrites both pointers and
 * prunes the rest. One gate serializes loads and stages alike.
 */
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Branding;
using ZALDEREL.Checklist.Contracts.Branding;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

/// <summary>
/// Layout under the root: last-active.json names the organization whose brand was activated last;
/// &lt;organization&gt;/active.json names its active folder &lt;brandId&gt;-v&lt;version&gt;, which
/// holds profile.json. A profile is written to a staging folder first and moved into place, and
/// only then do the pointers switch, so a reader never sees a half-written brand.
/// </summary>
public sealed class VersionedBrandCacheStore : IBrandCacheStore
{
    private const string ProfileFileName = "profile.json";
    private const string ActivePointerFileName = "active.json";
    private const string LastActivePointerFileName = "last-active.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Admits one load or stage at a time in this instance. SemaphoreSlim is not reentrant, so
    /// LoadCoreAsync and the other helpers must never wait on it; the public methods take it once
    /// and release it in finally.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly string _rootPath;

    public VersionedBrandCacheStore()
        : this(null)
    {
    }

    internal VersionedBrandCacheStore(string? rootPath)
    {
        // Resolved to a full path once, so every folder and pointer path built from it is
        // absolute; a null root falls back to the application's brand cache directory.
        _rootPath = Path.GetFullPath(rootPath ?? ApplicationDataPaths.BrandCacheDirectoryPath);
    }

    public async Task<CachedBrandProfile?> LoadLastActiveAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var pointer = await ReadJsonAsync<LastActivePointer>(Path.Combine(_rootPath, LastActivePointerFileName), cancellationToken);
            // A missing or unreadable last-active pointer ends here with null; otherwise the
            // per-organization checks run while this call still holds the gate.
            return pointer is null ? null : await LoadCoreAsync(pointer.OrganizationId, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<CachedBrandProfile?> LoadForOrganizationAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await LoadCoreAsync(organizationId, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A profile that fails validation gives Activated null and leaves the cache as it was.
    /// </summary>
    public async Task<BrandCacheStageResult> StageAndActivateAsync(
        Guid organizationId,
        BrandProfileContract profile,
        IReadOnlyDictionary<string, ReadOnlyMemory<byte>> assets,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the gate is taken, so a rejected profile neither waits nor
        // touches the disk.
        if (!BrandProfileValidator.Validate(profile).IsValid)
        {
            return new BrandCacheStageResult(null);
        }

        // A cancelled wait throws before the try, so the finally never releases a gate this call
        // did not get.
        await _gate.WaitAsync(cancellationToken);
        var organizationPath = OrganizationPath(organizationId);
        // A random name per call keeps leftovers of earlier runs from colliding, and the leading
        // dot keeps the loader from ever accepting it as an active folder.
        var stagingPath = Path.Combine(organizationPath, ".staging-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(stagingPath);
            await WriteJsonAsync(Path.Combine(stagingPath, ProfileFileName), profile, cancellationToken);

            // Version 7 of a brand whose id prints as B gives folder B-v7, so restaging the same
            // version targets the same name.
            var folder = $"{profile.BrandId}-v{profile.BrandVersion}";
            var versionPath = Path.Combine(organizationPath, folder);
            // Directory.Move fails when the target exists, so an existing folder for this version
            // is renamed to a dotted retired name and cleared later by RemoveOtherFolders.
            if (Directory.Exists(versionPath))
            {
                Directory.Move(versionPath, Path.Combine(organizationPath, ".retired-" + Guid.NewGuid().ToString("N")));
            }

            // The fully written profile appears under its final name in one rename; only after
            // this do the pointers name it.
            Directory.Move(stagingPath, versionPath);
            // The organization's pointer is written before the last-active one, so last-active
            // never names this organization before its active pointer exists.
            await WriteJsonAsync(Path.Combine(organizationPath, ActivePointerFileName), new ActivePointer(folder), cancellationToken);
            await WriteJsonAsync(Path.Combine(_rootPath, LastActivePointerFileName), new LastActivePointer(organizationId), cancellationToken);
            // Removes everything else under the organization: earlier versions, the retired copy
            // and staging folders of interrupted runs.
            RemoveOtherFolders(organizationPath, folder);
            return new BrandCacheStageResult(new CachedBrandProfile(profile, versionPath));
        }
        finally
        {
            // On success the staging folder was already moved away, so this only removes a partial
            // one left by a failure or cancellation.
            if (Directory.Exists(stagingPath))
            {
                Directory.Delete(stagingPath, recursive: true);
            }

            _gate.Release();
        }
    }

    /// <summary>
    /// A missing, unreadable or invalid cache entry reads as no cached brand.
    /// </summary>
    private async Task<CachedBrandProfile?> LoadCoreAsync(Guid organizationId, CancellationToken cancellationToken)
    {
        var organizationPath = OrganizationPath(organizationId);
        var pointer = await ReadJsonAsync<ActivePointer>(Path.Combine(organizationPath, ActivePointerFileName), cancellationToken);
        // Accepts only a non-empty plain name without a leading dot: B-v3 passes, sub/B fails
        // because GetFileName gives B, and dotted staging or retired folders are never loaded,
        // which keeps the pointer inside the organization folder.
        if (pointer?.Folder is not { Length: > 0 } folder || folder.StartsWith('.') || Path.GetFileName(folder) != folder)
        {
            return null;
        }

        var versionPath = Path.Combine(organizationPath, folder);
        var profile = await ReadJsonAsync<BrandProfileContract>(Path.Combine(versionPath, ProfileFileName), cancellationToken);
        // The profile is validated again on every load, so a file edited or damaged on disk reads
        // as no brand.
        return profile is not null && BrandProfileValidator.Validate(profile).IsValid
            ? new CachedBrandProfile(profile, versionPath)
            : null;
    }

    /// <summary>
    /// Earlier versions and leftovers of interrupted runs go once a new version is active. A folder
    /// that cannot be deleted now is tried again after the next activation.
    /// </summary>
    private static void RemoveOtherFolders(string organizationPath, string activeFolder)
    {
        foreach (var directory in Directory.EnumerateDirectories(organizationPath))
        {
            if (Path.GetFileName(directory) == activeFolder)
            {
                continue;
            }

            // Errors from a locked or protected folder are swallowed, so one stuck folder neither
            // stops the rest from going nor fails an activation whose pointers already switched.
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, one stable folder name per organization.
    /// </summary>
    private string OrganizationPath(Guid organizationId) => Path.Combine(_rootPath, organizationId.ToString("N"));

    private static async Task<T?> ReadJsonAsync<T>(string path, CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            await using var stream = File.OpenRead(path);
            // A JSON null literal also yields null, treated like a missing file; only I/O, access
            // and JSON errors are caught, so cancellation still propagates.
            return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptions, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Written to a side file and moved over the target, so a pointer is either old or new.
    /// </summary>
    private static async Task WriteJsonAsync<T>(string path, T value, CancellationToken cancellationToken)
    {
        // The parent may not exist yet when the first pointer for a new organization is written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        await using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, value, JsonOptions, cancellationToken);
        }

        // The overwriting move replaces the old pointer in one step, leaving no moment without a
        // pointer file.
        File.Move(temporaryPath, path, overwrite: true);
    }

    private sealed record ActivePointer(string Folder);

    private sealed record LastActivePointer(Guid OrganizationId);
}
