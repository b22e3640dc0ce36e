namespace ZALDEREL.Checklist.Infrastructure.Updates;

/// <summary>
/// request.json of a handoff: the app that hands over, its process id and its start time in UTC
/// ticks, which the helper checks before it waits for that process to exit.
/// </summary>
public sealed record UpdateHandoffRequest(string ApplicationPath, int ParentPid, long ParentStartTicks);
