/*
 * Contract to derive a timed task's state for a work date.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface ITimedTaskStateService
{
    TimedTaskState GetState(
        TodayTaskState task,
        DateOnly workDate);
}
