/*
 * States a timed task can be in relative to its time.
 */
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Models;

public enum TimedTaskStatus
{
    None,
    Upcoming,
    DueSoon,
    Due,
    Overdue,
    Completed
}
