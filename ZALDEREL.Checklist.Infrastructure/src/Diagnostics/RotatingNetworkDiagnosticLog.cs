using System.Text;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Infrastructure.Persistence;

namespace ZALDEREL.Checklist.Infrastructure.Diagnostics;

/// <summary>
/// One JSON line per backend call in the logs folder. Past 1 MiB the file becomes ".1", ".1"
/// becomes ".2" and so on, and the oldest of the three rotated files is dropped, so about 4 MiB is
/// kept. A failed write is dropped: logging never reaches the request it describes.
/// </summary>
public sealed class RotatingNetworkDiagnosticLog : INetworkDiagnosticLog
{
    public const string FileName = "network-diagnostics.jsonl";
    public const long MaximumFileBytes = 1024 * 1024;
    public const int RotatedFiles = 3;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly object _gate = new();
    private readonly string _directory = ApplicationDataPaths.LogsDirectoryPath;

    public void Write(NetworkDiagnosticEvent diagnosticEvent)
    {
        try
        {
            var line = JsonSerializer.Serialize(new { atUtc = DateTimeOffset.UtcNow, diagnosticEvent }, JsonOptions) + "\n";
            lock (_gate)
            {
                Directory.CreateDirectory(_directory);
                var path = Path.Combine(_directory, FileName);
                if (File.Exists(path) && new FileInfo(path).Length >= MaximumFileBytes)
                {
                    Rotate(path);
                }

                File.AppendAllText(path, line, new UTF8Encoding(false));
            }
        }
        catch
        {
        }
    }

    private static void Rotate(string path)
    {
        for (var index = RotatedFiles - 1; index >= 1; index--)
        {
            var older = $"{path}.{index}";
            if (File.Exists(older))
            {
                File.Move(older, $"{path}.{index + 1}", overwrite: true);
            }
        }

        File.Move(path, path + ".1", overwrite: true);
    }
}
