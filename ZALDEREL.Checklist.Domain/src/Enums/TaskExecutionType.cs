/*
 * Task execution kinds numbered 1 to 4, so the default 0 names no kind.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum TaskExecutionType
{
    Checkbox = 1,
    TemperatureHumidity = 2,
    Number = 3,
    Text = 4
}
