// Файл: ZALDEREL.Checklist.Application/src/Models/ApplicationModels.cs
// Описание: Application DTO contracts for ZALDEREL.Checklist.

using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// Снимок истории задачи в bootstrap-пакете.
/// </summary>
public sealed record BootstrapTaskHistorySnapshot(
    Guid Id,
    Guid TaskDefinitionId,
    Guid? AssignedEmployeeId,
    string? AssignedEmployeeNameSnapshot,
    Guid? CompletedByEmployeeId,
    string? CompletedByEmployeeNameSnapshot,
    DateOnly WorkDate,
    string Name,
    string? Description,
    int DisplayOrder,
    TaskDayBlock DayBlock,
    TaskExecutionType ExecutionType,
    TaskScheduleType ScheduleType,
    TimeOnly? ScheduledTime,
    DayOfWeek? ScheduledDayOfWeek,
    int? ScheduledDayOfMonth,
    DateOnly? OneTimeDate,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    int MonthlyWindowDays = 1,
    string? MetricUnit = null,
    bool NumberAllowsFraction = true,
    decimal? NumberMinimum = null,
    decimal? NumberMaximum = null,
    bool AnswerRequired = true,
    int TextMaxLength = 2000);

/// <summary>
/// Привязка локального клиента к цифровому ключу.
/// </summary>
public sealed record StoreDeviceBinding(
    Guid StoreDeviceId,
    Guid StoreLocationId,
    string DeviceSecret,
    OfflineEntitlementGrant? OfflineGrant = null,
    bool IsRevoked = false);
