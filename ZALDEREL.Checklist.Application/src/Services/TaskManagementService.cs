/*
 * Runs the administrative lifecycle of checklist task definitions (listing, creating, editing,
 * toggling and archiving) on top of a repository, and turns stored entities into read models.
 * Every write first passes the owner access check, then runs `ValidateAndNormalize` and, for
 * create and update, the employee assignment check, before the repository is touched. Only after
 * the local write succeeds is the optional sync dispatcher asked to push the saved task. The
 * employee-location and current-location services are needed only when a task names an assigned
 * employee. Reads leave out archived tasks, and every result passes through `Map`.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Domain.Scheduling;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class TaskManagementService : ITaskManagementService
{
    /// <summary>
    /// The first three dependencies are required. The last three are optional and default to null,
    /// so this service can be built without assignment checks or sync.
    /// </summary>
    private readonly ITaskDefinitionRepository _repository;
    private readonly IOwnerPinService _ownerPinService;
    private readonly IOnlineSessionContext _sessionContext;
    /// <summary>
    /// These two are used together by `ValidateAssignmentAsync` and must both be present once any
    /// draft carries an assigned employee.
    /// </summary>
    private readonly IEmployeeStoreLocationRepository? _employeeLocations;
    private readonly ICurrentLocationContext? _currentLocation;
    /// <summary>
    /// When this is null, writes stay local and nothing is pushed.
    /// </summary>
    private readonly IAdministrativeSyncDispatcher? _dispatcher;

    public TaskManagementService(
        ITaskDefinitionRepository repository,
        IOwnerPinService ownerPinService,
        IOnlineSessionContext sessionContext,
        IEmployeeStoreLocationRepository? employeeLocations = null,
        ICurrentLocationContext? currentLocation = null,
        IAdministrativeSyncDispatcher? dispatcher = null)
    {
        _repository = repository;
        _ownerPinService = ownerPinService;
        _sessionContext = sessionContext;
        _employeeLocations = employeeLocations;
        _currentLocation = currentLocation;
        _dispatcher = dispatcher;
    }

    public async Task<IReadOnlyList<TaskDefinitionDetails>> GetAllAsync(
        CancellationToken cancellationToken = default)
    {
        // The `false` flag is passed through to the repository query unchanged, and every returned
        // entity is mapped.
        var tasks = await _repository.GetAllAsync(
            false,
            cancellationToken);

        return tasks.Select(Map).ToList();
    }

    public async Task<TaskDefinitionDetails?> GetByIdAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        var task = await _repository.GetByIdAsync(id, cancellationToken);

        // An archived task is reported as missing, the same as one that does not exist.
        return task is null || task.IsDeleted
            ? null
            : Map(task);
    }

    public async Task<Guid> CreateAsync(
        TaskDefinitionDraft draft,
        CancellationToken cancellationToken = default)
    {
        // The access check runs before any validation, so a caller without access learns nothing
        // about whether the draft was valid.
        AdministrativeAccess.Ensure(_ownerPinService, _sessionContext);
        var normalized = ValidateAndNormalize(draft);
        await ValidateAssignmentAsync(normalized.AssignedEmployeeId, cancellationToken);

        // A single timestamp is captured, so a new task has identical `CreatedAtUtc` and
        // `UpdatedAtUtc`.
        var nowUtc = DateTime.UtcNow;

        var task = new TaskDefinition
        {
            Id = Guid.NewGuid(),
            AssignedEmployeeId = normalized.AssignedEmployeeId,
            Name = normalized.Name,
            Description = normalized.Description,
            IsActive = normalized.IsActive,
            DisplayOrder = await _repository.GetNextDisplayOrderAsync(normalized.DayBlock, cancellationToken),
            DayBlock = normalized.DayBlock,
            ExecutionType = normalized.ExecutionType,
            MetricUnit = normalized.MetricUnit,
            NumberAllowsFraction = normalized.NumberAllowsFraction,
            NumberMinimum = normalized.NumberMinimum,
            NumberMaximum = normalized.NumberMaximum,
            AnswerRequired = normalized.AnswerRequired,
            TextMaxLength = normalized.TextMaxLength,
            ScheduleType = normalized.ScheduleType,
            ScheduledTime = normalized.ScheduledTime,
            ScheduledDayOfWeek = normalized.ScheduledDayOfWeek,
            ScheduledDayOfMonth = normalized.ScheduledDayOfMonth,
            MonthlyWindowDays = normalized.MonthlyWindowDays,
            OneTimeDate = normalized.OneTimeDate,
            CreatedAtUtc = nowUtc,
            UpdatedAtUtc = nowUtc
        };

        // The row is stored before the push. If the push then fails, the exception carries the new
        // id, so the caller can tell the task exists locally while its sync is still outstanding.
        await _repository.AddAsync(task, cancellationToken);
        if (_dispatcher is not null)
        {
            try { await _dispatcher.PushTaskAsync(task, cancellationToken); }
            catch (Exception exception) { throw new PendingAdministrativeMutationException(task.Id, exception); }
        }
        return task.Id;
    }

    public async Task UpdateAsync(
        Guid id,
        TaskDefinitionDraft draft,
        CancellationToken cancellationToken = default)
    {
        AdministrativeAccess.Ensure(_ownerPinService, _sessionContext);
        var existing = await _repository.GetByIdAsync(id, cancellationToken);

        // Archived tasks cannot be edited and get the same message as missing ones.
        if (existing is null || existing.IsDeleted)
        {
            throw new ChecklistValidationException("Задача не найдена или архивирована.");
        }

        var normalized = ValidateAndNormalize(draft);
        await ValidateAssignmentAsync(normalized.AssignedEmployeeId, cancellationToken);

        // Changing the execution type is refused whenever the old or the new type is `Number` or
        // `Text`. For example, `TemperatureHumidity` to `Number` and `Number` to `Text` are both
        // refused, while a task that stays `Number` passes.
        if (existing.ExecutionType != normalized.ExecutionType &&
            (existing.ExecutionType is TaskExecutionType.Number or TaskExecutionType.Text ||
             normalized.ExecutionType is TaskExecutionType.Number or TaskExecutionType.Text))
        {
            throw new ChecklistValidationException(
                "Для другого типа показателя создайте новую задачу. История существующей задачи сохранена.");
        }

        // Every field is overwritten from the normalized draft. `DisplayOrder` and `CreatedAtUtc`
        // are kept even when `DayBlock` changes.
        existing.AssignedEmployeeId = normalized.AssignedEmployeeId;
        existing.Name = normalized.Name;
        existing.Description = normalized.Description;
        existing.IsActive = normalized.IsActive;
        existing.DayBlock = normalized.DayBlock;
        existing.ExecutionType = normalized.ExecutionType;
        existing.MetricUnit = normalized.MetricUnit;
        existing.NumberAllowsFraction = normalized.NumberAllowsFraction;
        existing.NumberMinimum = normalized.NumberMinimum;
        existing.NumberMaximum = normalized.NumberMaximum;
        existing.AnswerRequired = normalized.AnswerRequired;
        existing.TextMaxLength = normalized.TextMaxLength;
        existing.ScheduleType = normalized.ScheduleType;
        existing.ScheduledTime = normalized.ScheduledTime;
        existing.ScheduledDayOfWeek = normalized.ScheduledDayOfWeek;
        existing.ScheduledDayOfMonth = normalized.ScheduledDayOfMonth;
        existing.MonthlyWindowDays = normalized.MonthlyWindowDays;
        existing.OneTimeDate = normalized.OneTimeDate;
        existing.UpdatedAtUtc = DateTime.UtcNow;

        await _repository.UpdateAsync(existing, cancellationToken);
        if (_dispatcher is not null) await _dispatcher.PushTaskAsync(existing, cancellationToken);
    }

    public async Task SetActiveAsync(
        Guid id,
        bool isActive,
        CancellationToken cancellationToken = default)
    {
        AdministrativeAccess.Ensure(_ownerPinService, _sessionContext);
        var task = await _repository.GetByIdAsync(id, cancellationToken);

        if (task is null || task.IsDeleted)
        {
            throw new ChecklistValidationException("Задача не найдена или архивирована.");
        }

        // The repository applies the flag and the timestamp itself. The entity is then read again,
        // so the dispatcher receives the state as stored after the change.
        await _repository.SetActiveAsync(
            id,
            isActive,
            DateTime.UtcNow,
            cancellationToken);
        if (_dispatcher is not null) await _dispatcher.PushTaskAsync(await _repository.GetByIdAsync(id, cancellationToken), cancellationToken);
    }

    public async Task ArchiveAsync(
        Guid id,
        CancellationToken cancellationToken = default)
    {
        AdministrativeAccess.Ensure(_ownerPinService, _sessionContext);
        var task = await _repository.GetByIdAsync(id, cancellationToken);

        if (task is null || task.IsDeleted)
        {
            throw new ChecklistValidationException("Задача не найдена или уже архивирована.");
        }

        // Archiving is done by the repository. The fresh read that follows pushes the archived
        // state, including whatever archive fields the repository set.
        await _repository.ArchiveAsync(
            id,
            DateTime.UtcNow,
            cancellationToken);
        if (_dispatcher is not null) await _dispatcher.PushTaskAsync(await _repository.GetByIdAsync(id, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Validates a draft and returns a copy with trimmed text and with schedule fields cleared
    /// except those that belong to the chosen schedule type. For example, a Weekly draft that still
    /// carries a stale `OneTimeDate` comes back with that date set to null and `MonthlyWindowDays`
    /// set to 1. `ScheduledTime` and the numeric limits pass through unchanged.
    /// </summary>
    private static TaskDefinitionDraft ValidateAndNormalize(TaskDefinitionDraft draft)
    {
        var name = draft.Name.Trim();

        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ChecklistValidationException("Введите название задачи.");
        }

        // The length limit applies after trimming, so surrounding spaces do not count toward the
        // 200 characters.
        if (name.Length > 200)
        {
            throw new ChecklistValidationException(
                "Название задачи не должно превышать 200 символов.");
        }

        // A description that is blank or only whitespace is stored as null, not as an empty
        // string.
        var description = string.IsNullOrWhiteSpace(draft.Description)
            ? null
            : draft.Description.Trim();

        if (description?.Length > 1000)
        {
            throw new ChecklistValidationException(
                "Описание не должно превышать 1000 символов.");
        }


        // This catches integer values cast to the enum that match no defined member.
        if (!Enum.IsDefined(typeof(TaskExecutionType), draft.ExecutionType))
        {
            throw new ChecklistValidationException("Выберите тип выполнения задачи.");
        }

        // Temperature and humidity readings are allowed only in the Morning and Closing day
        // blocks.
        if (draft.ExecutionType == TaskExecutionType.TemperatureHumidity &&
            draft.DayBlock is not (TaskDayBlock.Morning or TaskDayBlock.Closing))
        {
            throw new ChecklistValidationException(
                "Замер температуры и влажности можно разместить только в блоках «Утро» или «Перед закрытием».");
        }

        // The unit, limits and text length are checked by `MetricTaskValidation`. Any message it
        // returns becomes the validation error.
        var metricValidation = MetricTaskValidation.ValidateConfiguration(draft.MetricUnit, draft.NumberMinimum, draft.NumberMaximum, draft.TextMaxLength); if (metricValidation is not null) { throw new ChecklistValidationException(metricValidation); }

        DayOfWeek? scheduledDayOfWeek = null;
        int? scheduledDayOfMonth = null;
        // This defaults to 1 for every schedule type except Monthly, which overwrites it with the
        // validated window.
        var monthlyWindowDays = 1;
        DateOnly? oneTimeDate = null;

        switch (draft.ScheduleType)
        {
            case TaskScheduleType.Daily:
                break;
            case TaskScheduleType.Weekly:
                scheduledDayOfWeek = draft.ScheduledDayOfWeek ??
                    throw new ChecklistValidationException("Выберите день недели.");
                break;
            case TaskScheduleType.Monthly:
                // The day of month only has to fall between 1 and 31. Whether a value such as 31
                // exists in a given month is left to the scheduling code.
                if (draft.ScheduledDayOfMonth is null or < 1 or > 31)
                {
                    throw new ChecklistValidationException("Укажите число месяца от 1 до 31.");
                }

                scheduledDayOfMonth = draft.ScheduledDayOfMonth;
                if (draft.MonthlyWindowDays < MonthlyTaskWindow.MinimumDays
                    || draft.MonthlyWindowDays > MonthlyTaskWindow.MaximumDays)
                {
                    throw new ChecklistValidationException(
                        $"Окно выполнения должно быть от {MonthlyTaskWindow.MinimumDays} " +
                        $"до {MonthlyTaskWindow.MaximumDays} дней.");
                }

                monthlyWindowDays = draft.MonthlyWindowDays;
                break;
            case TaskScheduleType.OneTime:
                oneTimeDate = draft.OneTimeDate ??
                    throw new ChecklistValidationException("Выберите дату разовой задачи.");
                break;
            default:
                // This also covers undefined enum values, so an unknown schedule type is never
                // stored.
                throw new ChecklistValidationException(
                    "Выберите периодичность задачи.");
        }

        return draft with
        {
            Name = name,
            Description = description,
            MetricUnit = string.IsNullOrWhiteSpace(draft.MetricUnit) ? null : draft.MetricUnit.Trim(),
            ScheduledDayOfWeek = scheduledDayOfWeek,
            ScheduledDayOfMonth = scheduledDayOfMonth,
            MonthlyWindowDays = monthlyWindowDays,
            OneTimeDate = oneTimeDate
        };
    }

    /// <summary>
    /// An unassigned task needs no check. If an employee is assigned but the location services were
    /// not supplied, the result is a configuration error (`InvalidOperationException`), not a
    /// validation message. Otherwise the employee must have access to the location currently in
    /// context.
    /// </summary>
    private async Task ValidateAssignmentAsync(
        Guid? assignedEmployeeId,
        CancellationToken cancellationToken)
    {
        if (assignedEmployeeId is null)
        {
            return;
        }

        if (_employeeLocations is null || _currentLocation is null)
        {
            throw new InvalidOperationException(
                "Проверка доступа назначенного сотрудника не настроена.");
        }

        var hasAccess = await _employeeLocations
            .HasAccessAsync(
                assignedEmployeeId.Value,
                _currentLocation.LocationId,
                cancellationToken);

        if (!hasAccess)
        {
            throw new ChecklistValidationException(
                "Сотрудник не имеет доступа к текущей торговой точке.");
        }
    }

    /// <summary>
    /// Copies the entity field by field into the read model, including the archive flag and archive
    /// time.
    /// </summary>
    private static TaskDefinitionDetails Map(TaskDefinition task)
    {
        return new TaskDefinitionDetails(
            task.Id,
            task.Name,
            task.Description,
            task.IsActive,
            task.DisplayOrder,
            task.DayBlock,
            task.ExecutionType,
            task.ScheduleType,
            task.ScheduledTime,
            task.ScheduledDayOfWeek,
            task.ScheduledDayOfMonth,
            task.OneTimeDate,
            task.CreatedAtUtc,
            task.UpdatedAtUtc,
            task.IsDeleted,
            task.ArchivedAtUtc,
            task.AssignedEmployeeId,
            task.MonthlyWindowDays,
            task.MetricUnit,
            task.NumberAllowsFraction,
            task.NumberMinimum,
            task.NumberMaximum,
            task.AnswerRequired,
            task.TextMaxLength);
    }
}
