/*
 * Builds a store's two default daily temperature-and-humidity tasks, one in the morning block and
 * one at closing. Each task's Id comes from ZalderelProductionTemplate.CreateStoreScopedId, given
 * the store Id and a fixed template Guid.
 */
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Domain.Templates;

public static class ClimateTaskDefaults
{
    /// <summary>
    /// This is an iterator, so no task is built until the result is enumerated, and each
    /// enumeration creates new TaskDefinition objects.
    /// </summary>
    public static IEnumerable<TaskDefinition> Create(Guid storeId, DateTime now)
    {
        // The two template Guids differ only in their last digit, so each task passes its own
        // template input to the store-scoped id.
        yield return CreateOne(storeId, new Guid("CE000000-0000-0000-0000-000000000001"),
            TaskDayBlock.Morning, "Утренний замер температуры и влажности", now);

        yield return CreateOne(storeId, new Guid("CE000000-0000-0000-0000-000000000002"),
            TaskDayBlock.Closing, "Вечерний замер температуры и влажности", now);
    }

    private static TaskDefinition CreateOne(Guid storeId, Guid templateId,
        TaskDayBlock block, string name, DateTime now)
    {
        // Both tasks get DisplayOrder 900, and the same now value is stored in both CreatedAtUtc
        // and UpdatedAtUtc.
        return new TaskDefinition
        {
            Id = ZalderelProductionTemplate.CreateStoreScopedId(storeId, templateId),
            StoreLocationId = storeId,
            Name = name,
            IsActive = true,
            DayBlock = block,
            DisplayOrder = 900,
            ExecutionType = TaskExecutionType.TemperatureHumidity,
            ScheduleType = TaskScheduleType.Daily,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
    }
}
