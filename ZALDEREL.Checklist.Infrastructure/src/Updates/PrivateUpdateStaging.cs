using ZALDEREL.Checklist.Application.Updates;

namespace ZALDEREL.Checklist.Infrastructure.Updates;

/// <summary>
/// A fresh folder under the stage root for each download.
/// </summary>
public sealed class PrivateUpdateStaging : IUpdateStaging
{
    private readonly string _stageRoot;

    public PrivateUpdateStaging(string stageRoot)
    {
        _stageRoot = stageRoot;
    }

    /// <summary>
    /// Throws when the disk holding the stage root has less free space than asked for.
    /// </summary>
    public string Create(long requiredBytes)
    {
        PrivateUpdateStorage.Ensure(_stageRoot);
        if (new DriveInfo(_stageRoot).AvailableFreeSpace < requiredBytes)
            throw new IOException("update_disk_space");
        var directory = Path.Combine(_stageRoot, Guid.NewGuid().ToString("N"));
        PrivateUpdateStorage.Ensure(directory);
        return directory;
    }

    public void Clean(string path)
    {
        PrivateUpdateStorage.RejectReparse(path);
        if (Directory.Exists(path))
            Directory.Delete(path, recursive: true);
    }
}
