/*
 * Immutable records for administration data: a location with id and name, an availability result
 * with nullable server details, and the startup flag with database and backup paths.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record OnlineStoreLocation(Guid Id, string Name);

public sealed record BackendAvailabilityResult(
    BackendAvailabilityStatus Status,
    int? ProtocolVersion,
    string? ServerApplicationVersion,
    DateTimeOffset? ServerTimeUtc,
    string? ErrorMessage)
{
    /// <summary>
    /// Depends on Status alone; the nullable fields are never checked here.
    /// </summary>
    public bool IsAvailable => Status == BackendAvailabilityStatus.Available;
}

public sealed record ApplicationAdministrationState(
    bool StartWithWindows,
    string DatabasePath,
    string BackupsDirectoryPath);
