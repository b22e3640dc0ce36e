/*
 * Task schedule kinds numbered 1 to 4, so the default 0 names no kind.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum TaskScheduleType
{
    Daily = 1,
    Weekly = 2,
    Monthly = 3,
    OneTime = 4
}
