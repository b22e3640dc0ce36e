namespace ZALDEREL.Checklist.Application.Diagnostics;

/// <summary>
/// Where a task completion is: before it runs, the local state change, the server write, the save.
/// </summary>
public enum CompletionStage
{
    BEFORE_EXECUTION,
    State,
    ServerPersist,
    SaveChanges
}

public enum CompletionStep
{
    Enter,
    Started,
    OutboxQueued,
    Completed
}
