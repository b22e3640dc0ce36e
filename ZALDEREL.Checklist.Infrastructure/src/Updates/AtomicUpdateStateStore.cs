using System.Text.Json;
using ZALDEREL.Checklist.Application.Updates;

namespace ZALDEREL.Checklist.Infrastructure.Updates;

/// <summary>
/// The recorded update state in one file under the product root. A save writes a temporary file
/// and moves it over the old one, so a reader sees either the old state or the new one.
/// </summary>
public sealed class AtomicUpdateStateStore : IUpdateStateStore
{
    private readonly string _root;
    private readonly string _path;

    public AtomicUpdateStateStore(string root)
    {
        _root = root;
        _path = Path.Combine(root, "update-state.json");
    }

    /// <summary>
    /// No file yet reads as the empty state; a file that cannot be read throws rather than resetting
    /// the recorded revision.
    /// </summary>
    public async Task<UpdateState> ReadAsync(CancellationToken cancellationToken = default)
    {
        PrivateUpdateStorage.RejectReparse(_path);
        if (!File.Exists(_path))
            return new UpdateState();
        return JsonSerializer.Deserialize<UpdateState>(await File.ReadAllBytesAsync(_path, cancellationToken))
               ?? throw new InvalidDataException("update_state_empty");
    }

    public async Task SaveAsync(UpdateState state, CancellationToken cancellationToken)
    {
        PrivateUpdateStorage.Ensure(_root);
        var temporary = _path + ".tmp";
        PrivateUpdateStorage.RejectReparse(temporary);
        PrivateUpdateStorage.RejectReparse(_path);
        await File.WriteAllBytesAsync(temporary, JsonSerializer.SerializeToUtf8Bytes(state), cancellationToken);
        File.Move(temporary, _path, overwrite: true);
    }
}
