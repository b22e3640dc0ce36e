/*
 * Gives the installation a stable GUID kept in a text file in the data directory. If the file
 * holds a valid GUID other than Guid.Empty, that GUID is returned as is. Otherwise a new GUID is
 * written to a temporary file, which is then moved over the original.
 */
using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class FileInstallationIdentityStore : IInstallationIdentityStore
{
    public const string FileName = "installation-id.txt";

    private readonly string _directory;

    public FileInstallationIdentityStore(string? dataDirectory = null)
    {
        _directory = dataDirectory ?? ApplicationDataPaths.DataDirectoryPath;
    }

    public async Task<Guid> GetOrCreateAsync(CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(_directory, FileName);
        Directory.CreateDirectory(_directory);

        using (var stream = new FileStream(
            path,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(stream))
        {
            var value = await reader.ReadToEndAsync(cancellationToken);
            // Blank or malformed content, or content equal to Guid.Empty, counts as missing and
            // falls through to creating a new ID.
            if (Guid.TryParse(value.Trim(), out var guid) && guid != Guid.Empty)
            {
                return guid;
            }
        }

        // This runs only after the read stream is disposed, so the replacing move is not blocked
        // by this method's own handle.
        var created = Guid.NewGuid();
        var temporaryPath = path + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, created.ToString(), cancellationToken);
        File.Move(temporaryPath, path, true);
        return created;
    }
}
