using ZALDEREL.Checklist.Application.Updates;

namespace ZALDEREL.Checklist.Infrastructure.Updates;

/// <summary>
/// The update files of a product: &lt;root&gt;/Stage, &lt;root&gt;/Handoffs/&lt;id&gt;, install.lock, the state
/// file and the install marker.
/// </summary>
public static class PrivateUpdateStorage
{
    /// <summary>
    /// A rooted DataFolder is taken as it is; a folder name lies under LocalApplicationData.
    /// </summary>
    public static string ProductRoot(UpdateProductIdentity identity) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), identity.DataFolder, "Updates");

    public static void Ensure(string directory)
    {
        Directory.CreateDirectory(directory);
        RejectReparse(directory);
    }

    /// <summary>
    /// Refuses a path that is a symbolic link, junction or other reparse point, so no update file
    /// is read or written through one. A missing path passes.
    /// </summary>
    public static void RejectReparse(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (info.LinkTarget is not null || (info.Exists && info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            throw new IOException("update_reparse_point");
    }
}
