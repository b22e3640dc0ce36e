/*
 * Read-only row model for one task definition in a list. The constructor turns the details into
 * display texts once (status, color, schedule, day block, execution type) and wraps the three
 * callbacks as commands. Nothing is recomputed after construction, so a changed definition needs a
 * new instance.
 */
using System.Globalization;
using System.Windows.Input;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class TaskDefinitionItemViewModel
{
    public TaskDefinitionItemViewModel(
        TaskDefinitionDetails details,
        Func<TaskDefinitionItemViewModel, Task> edit,
        Func<TaskDefinitionItemViewModel, Task> toggleActive,
        Func<TaskDefinitionItemViewModel, Task> archive)
    {
        Details = details;
        Id = details.Id;
        Name = details.Name;
        Description = details.Description;
        IsActive = details.IsActive;
        // Status text, color and the toggle label all follow IsActive as it was at construction,
        // with one color for active and another for inactive.
        StatusText = IsActive ? "Активна" : "Выключена";
        StatusColor = IsActive ? "#FDBA4F" : "#A5A6AA";
        ScheduleText = FormatSchedule(details);
        DayBlockText = FormatDayBlock(details.DayBlock);
        ExecutionTypeText = details.ExecutionType switch
        {
            TaskExecutionType.Checkbox => "Обычная галочка",
            TaskExecutionType.TemperatureHumidity => "Температура и влажность",
            TaskExecutionType.Number => string.IsNullOrWhiteSpace(details.MetricUnit) ? "Число" : $"Число · {details.MetricUnit}",
            TaskExecutionType.Text => "Текст",
            _ => "Неизвестный тип"
        };
        ToggleActiveText = IsActive ? "Отключить" : "Включить";
        // Each command passes this row back, so the owner's callback knows which definition to act
        // on.
        EditCommand = new AsyncRelayCommand(() => edit(this));
        ToggleActiveCommand = new AsyncRelayCommand(() => toggleActive(this));
        ArchiveCommand = new AsyncRelayCommand(() => archive(this));
    }

    public Guid Id { get; }
    /// <summary>
    /// The full record is kept for callers in this assembly, such as an edit dialog, that need more
    /// than the display texts.
    /// </summary>
    internal TaskDefinitionDetails Details { get; }
    public string Name { get; }
    public string Description { get; }
    public bool IsActive { get; }
    public string StatusText { get; }
    public string StatusColor { get; }
    public string ScheduleText { get; }
    public string DayBlockText { get; }
    public string ExecutionTypeText { get; }
    public string ToggleActiveText { get; }
    public ICommand EditCommand { get; }
    public ICommand ToggleActiveCommand { get; }
    public ICommand ArchiveCommand { get; }

    private static string FormatSchedule(TaskDefinitionDetails details)
    {
        // The Russian culture is used for the one-time date, formatted as day.month.year.
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        var schedule = details.ScheduleType switch
        {
            TaskScheduleType.Daily => "Каждый день",
            TaskScheduleType.Weekly => $"Еженедельно · {FormatDayOfWeek(details.ScheduledDayOfWeek)}",
            TaskScheduleType.Monthly => details.MonthlyWindowDays == 1
                ? $"Ежемесячно · {details.ScheduledDayOfMonth}-го числа"
                : $"Ежемесячно · с {details.ScheduledDayOfMonth}-го · окно {details.MonthlyWindowDays} дн.",
            TaskScheduleType.OneTime => $"Один раз · {details.OneTimeDate?.ToString("dd.MM.yyyy", culture)}",
            _ => "Не указано"
        };
        // When a time is set, it is appended after another separator in hour:minute form with an
        // escaped colon.
        return details.ScheduledTime is null ? schedule : $"{schedule} · {details.ScheduledTime:HH\\:mm}";
    }

    /// <summary>
    /// Null or any value outside the seven days yields a placeholder text.
    /// </summary>
    private static string FormatDayOfWeek(DayOfWeek? day) => day switch
    {
        DayOfWeek.Monday => "понедельник",
        DayOfWeek.Tuesday => "вторник",
        DayOfWeek.Wednesday => "среда",
        DayOfWeek.Thursday => "четверг",
        DayOfWeek.Friday => "пятница",
        DayOfWeek.Saturday => "суббота",
        DayOfWeek.Sunday => "воскресенье",
        _ => "день не указан"
    };

    /// <summary>
    /// Any block outside the four known values yields a placeholder text.
    /// </summary>
    private static string FormatDayBlock(TaskDayBlock block) => block switch
    {
        TaskDayBlock.Morning => "Утро",
        TaskDayBlock.Day => "Днём",
        TaskDayBlock.Closing => "Перед закрытием",
        TaskDayBlock.Scheduled => "По графику",
        _ => "Не указан"
    };
}
