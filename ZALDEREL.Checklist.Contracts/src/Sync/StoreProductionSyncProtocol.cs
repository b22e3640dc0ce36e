/*
 * Defines the store sync mutation kinds, the per-item result states and one climate error code.
 */
namespace ZALDEREL.Checklist.Contracts.Sync;

public enum StoreSyncMutationType
{
    /// <summary>
    /// Numbering starts at 1, so a default zero value matches no named member.
    /// </summary>
    SetTaskCompletion = 1,
    SaveTemperatureHumidity = 2,
    UpsertTaskDefinition = 3,
    UpsertDailyRule = 4,
    UpsertStoreSettings = 5,
    CreateInternalTask = 6,
    SaveMetricAnswer = 7
}

public enum StoreSyncItemResultStatus
{
    Applied = 1,
    AlreadyApplied = 2,
    Conflict = 3,
    Rejected = 4
}

public static class StoreSyncErrorCodes
{
    public const string ClimatePeriodAlreadyRecorded = "ClimatePeriodAlreadyRecorded";
}
