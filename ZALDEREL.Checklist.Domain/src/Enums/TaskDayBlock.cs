/*
 * Task day blocks numbered 1 to 4, so the default 0 names no block.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum TaskDayBlock
{
    Morning = 1,
    Day = 2,
    Closing = 3,
    Scheduled = 4
}
