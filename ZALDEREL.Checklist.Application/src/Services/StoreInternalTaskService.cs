/*
 * Creates a one-time internal checkbox task after checks run in a fixed order: the privacy
 * confirmation, then access from session and store settings, then name and description length,
 * then a date that is not in the past. Only after every check passes is an active TaskDefinition
 * built for the scheduled block. It is handed to the delegated operations when delegated mode is
 * active and those operations exist; otherwise it goes to the local repository.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Adds a store's one-time internal task: a checkbox in the "По графику" block on one date. In
/// delegated mode it goes straight to the server, otherwise into the local catalog.
/// </summary>
public sealed class StoreInternalTaskService(
    IStoreInternalTaskRepository repository,
    IStoreSettingsRepository storeSettings,
    IOnlineSessionContext sessionContext,
    TimeProvider timeProvider,
    IOwnerDelegatedEmployeeModeContext? delegatedMode = null,
    IOwnerDelegatedEmployeeOperations? delegatedOperations = null) : IStoreInternalTaskService
{
    public async Task<Guid> CreateAsync(
        StoreInternalTaskDraft draft,
        bool privacyWarningConfirmed,
        CancellationToken cancellationToken = default)
    {
        // The confirmation is checked before store settings are even read.
        if (!privacyWarningConfirmed)
            throw new ChecklistValidationException("Подтвердите, что задача не содержит персональных данных.");
        // A missing delegated-mode context counts as not delegated.
        var delegated = delegatedMode?.IsActive == true;
        if (!StoreInternalTaskAccess.CanCreate(sessionContext.Session, await storeSettings.GetAsync(cancellationToken), delegated))
            throw new ChecklistValidationException(StoreInternalTaskAccess.DeniedMessage);

        // Lengths are measured after trimming, so a name of only spaces becomes empty and is
        // rejected. A whitespace-only description is stored as null rather than blank.
        var name = draft.Name.Trim();
        var description = string.IsNullOrWhiteSpace(draft.Description) ? null : draft.Description.Trim();
        if (name.Length is 0 or > 200)
            throw new ChecklistValidationException("Название задачи должно содержать от 1 до 200 символов.");
        if (description?.Length > 1000)
            throw new ChecklistValidationException("Описание не должно превышать 1000 символов.");
        var now = timeProvider.GetLocalNow();
        // The draft date is compared with the local calendar date, so today is allowed and
        // yesterday is refused.
        if (draft.WorkDate < DateOnly.FromDateTime(now.DateTime))
            throw new ChecklistValidationException("Нельзя создать задачу на уже прошедшую дату.");

        var task = new TaskDefinition
        {
            Id = Guid.NewGuid(),
            Name = name,
            Description = description,
            IsActive = true,
            DayBlock = TaskDayBlock.Scheduled,
            ExecutionType = TaskExecutionType.Checkbox,
            ScheduleType = TaskScheduleType.OneTime,
            ScheduledTime = draft.ScheduledTime,
            OneTimeDate = draft.WorkDate,
            CreatedAtUtc = now.UtcDateTime,
            UpdatedAtUtc = now.UtcDateTime
        };
        // If delegated mode is on but no operations are registered, the task still goes to the
        // local repository. The delegated path returns whatever id the server call gives.
        if (delegated && delegatedOperations is not null)
            return await delegatedOperations.CreateInternalTaskAsync(task, cancellationToken);

        await repository.AddAsync(task, cancellationToken);
        return task.Id;
    }
}
