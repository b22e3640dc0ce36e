/*
 * Contract to evaluate reminders synchronously from today's checklist snapshot, close the active
 * one with an action, and reset.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface ITaskReminderScheduler
{
    TaskReminderEvaluation Evaluate(TodayChecklistSnapshot snapshot);

    void CompleteActiveReminder(
        Guid taskDefinitionId,
        TaskReminderAction action);

    void Reset();
}
