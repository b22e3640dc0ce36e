/*
 * Declares synchronous checks over in-memory checklist data: order validation for one execution,
 * completion and signing tests for a whole checklist, and per-task timing that depends on the work
 * date, the current time and an attention window in minutes.
 */
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Abstractions;

public interface ITaskExecutionVerifier
{
    ExecutionOrderValidationResult ValidateExecutionOrder(
        TaskDefinition taskDefinition,
        TaskExecution taskExecution);

    bool IsChecklistCompleted(TodayChecklistSnapshot snapshot);

    bool IsChecklistFullySigned(TodayChecklistSnapshot snapshot);

    TimedTaskState GetTimedState(
        TodayTaskState task,
        DateOnly workDate,
        TimeOnly now,
        int attentionWindowMinutes);

    TodayTaskState? GetNextTask(
        TodayChecklistSnapshot snapshot,
        DateOnly workDate,
        TimeOnly now,
        int attentionWindowMinutes);
}
