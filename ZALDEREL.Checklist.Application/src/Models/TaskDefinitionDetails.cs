using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Models;

/// <summary>
/// Positional record, so equality compares every field, timestamps included. Defaulted parameters
/// must stay last, and reordering any parameter can swap same-typed values in positional
/// construction or deconstruction with no compile error.
/// </summary>
public sealed record TaskDefinitionDetails(
    Guid Id,
    string Name,
    string? Description,
    bool IsActive,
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
    bool IsDeleted,
    DateTime? ArchivedAtUtc,
    // Сотрудник, которому назначено поручение; null для общих заданий
    // отдела.
    Guid? AssignedEmployeeId = null,
    // Размер окна monthly-задачи в днях (если используется
    // TaskScheduleType.Monthly). Игнорируется для других типов.
    int MonthlyWindowDays = 1,
    // Измерительные единицы для Number-задач. Игнорируются для
    // других типов.
    string? MetricUnit = null,
    bool NumberAllowsFraction = true,
    decimal? NumberMinimum = null,
    decimal? NumberMaximum = null,
    // Required-флаг для Text-задач и max-длина ответа.
    bool AnswerRequired = true,
    int TextMaxLength = 2000);
