namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// Stored as a number in ServerSyncRecords.EntityType, so the values must not change.
/// </summary>
public enum ServerSyncEntityType
{
    TaskDefinition = 5,
    DailyRule = 6,
    TaskExecution = 7,
    TemperatureHumidityReading = 8,
    StoreSettings = 9,
    TaskHistorySnapshot = 10
}
