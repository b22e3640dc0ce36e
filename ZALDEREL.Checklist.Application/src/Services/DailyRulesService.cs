/*
 * Manages the daily rules text and the confirmation that the rules were read on a work date. The
 * read state is the completion of the checklist task that DailyRulesTask identifies, and marking
 * it goes through the checklist service's checkbox completion. Creating, updating and archiving a
 * rule first require administrative access. The rule is then stored in the repository and pushed
 * through the dispatcher when one is given, and administrative activity is recorded last. The
 * session context, dispatcher and delegated-mode context are optional.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class DailyRulesService : IDailyRulesService
{
    private readonly ITodayChecklistService _checklistService;
    private readonly IDailyRuleRepository _ruleRepository;
    private readonly IOwnerPinService _ownerPinService;
    /// <summary>
    /// May be null. Access checks then receive null.
    /// </summary>
    private readonly IOnlineSessionContext? _sessionContext;
    /// <summary>
    /// When null, rule changes are only stored locally and are never pushed.
    /// </summary>
    private readonly IAdministrativeSyncDispatcher? _dispatcher;
    private readonly IOwnerDelegatedEmployeeModeContext? _delegatedMode;

    public DailyRulesService(
        ITodayChecklistService checklistService,
        IDailyRuleRepository ruleRepository,
        IOwnerPinService ownerPinService,
        IOnlineSessionContext? sessionContext = null,
        IAdministrativeSyncDispatcher? dispatcher = null,
        IOwnerDelegatedEmployeeModeContext? delegatedMode = null)
    {
        _checklistService = checklistService;
        _ruleRepository = ruleRepository;
        _ownerPinService = ownerPinService;
        _sessionContext = sessionContext;
        _dispatcher = dispatcher;
        _delegatedMode = delegatedMode;
    }

    public async Task<bool> IsReadAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default)
    {
        var task = await GetDailyRulesTaskAsync(workDate, cancellationToken);
        // False both when the checklist has no rules task for that date and when the task is not
        // completed.
        return task?.IsCompleted == true;
    }

    public async Task MarkAsReadAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default)
    {
        // A caller without permission gets a silent return, not an exception. Delegated mode
        // counts only when its context exists and reports IsActive.
        if (!RuleReadConfirmationAccess.IsAllowed(
                _ownerPinService,
                _sessionContext,
                _delegatedMode?.IsActive == true))
        {
            return;
        }

        var task = await GetDailyRulesTaskAsync(workDate, cancellationToken);
        // A missing or already completed task makes this a no-op, so repeated calls do not write
        // the completion again.
        if (task is null || task.IsCompleted)
        {
            return;
        }

        await _checklistService.SetCheckboxCompletionAsync(
            task.Id,
            workDate,
            isCompleted: true,
            cancellationToken);
    }

    public async Task<IReadOnlyList<DailyRuleDetails>> GetActiveRulesAsync(
        CancellationToken cancellationToken = default)
    {
        var rules = await _ruleRepository.GetAllAsync(
            includeInactive: false,
            cancellationToken);

        return rules.Select(ToDetails).ToList();
    }

    public async Task<IReadOnlyList<DailyRuleDetails>> GetAllRulesAsync(
        CancellationToken cancellationToken = default)
    {
        var rules = await _ruleRepository.GetAllAsync(
            includeInactive: true,
            cancellationToken);
        return rules.Select(ToDetails).ToList();
    }

    public async Task UpdateRuleAsync(
        Guid id,
        string title,
        string body,
        bool isActive,
        CancellationToken cancellationToken = default)
    {
        if (!HasAdministrativeAccess())
        {
            throw new ChecklistValidationException(
                "Административная сессия завершена. Войдите снова.");
        }

        // Trimming happens before the checks, so surrounding spaces do not count toward the 200
        // and 4000 limits. Each failure has its own message, unlike Validate's single message.
        title = title.Trim();
        body = body.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            throw new ChecklistValidationException("Введите заголовок правила.");
        }

        if (string.IsNullOrWhiteSpace(body))
        {
            throw new ChecklistValidationException("Введите текст правила.");
        }

        if (title.Length > 200)
        {
            throw new ChecklistValidationException(
                "Заголовок правила не должен превышать 200 символов.");
        }

        if (body.Length > 4000)
        {
            throw new ChecklistValidationException(
                "Текст правила не должен превышать 4000 символов.");
        }

        // A rule that is not found throws before any field is changed. On success UpdatedAtUtc is
        // set to the current UTC time.
        var rule = await _ruleRepository.GetByIdAsync(id, cancellationToken)
            ?? throw new ChecklistValidationException("Правило не найдено.");
        rule.Title = title;
        rule.Body = body;
        rule.IsActive = isActive;
        rule.UpdatedAtUtc = DateTime.UtcNow;
        await _ruleRepository.UpdateAsync(rule, cancellationToken);
        // A push failure propagates unwrapped after the local update is already saved, and
        // RecordAdministrativeActivity is then skipped.
        if (_dispatcher is not null)
        {
            await _dispatcher.PushRuleAsync(rule, cancellationToken);
        }

        _ownerPinService.RecordAdministrativeActivity();
    }

    public async Task<Guid> CreateRuleAsync(
        string title,
        string body,
        bool isActive,
        CancellationToken cancellationToken = default)
    {
        EnsureAccess();
        (title, body) = Validate(title, body);
        var now = DateTime.UtcNow;
        // Inactive rules are included, so a new rule's order is placed after every existing rule.
        // For example, orders 0, 10 and 25 give 35, and an empty store gives 0.
        var existing = await _ruleRepository.GetAllAsync(true, cancellationToken);
        var rule = new DailyRule
        {
            Id = Guid.NewGuid(),
            Title = title,
            Body = body,
            IsActive = isActive,
            DisplayOrder = existing.Count == 0
                ? 0
                : existing.Max(x => x.DisplayOrder) + 10,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
        await _ruleRepository.AddAsync(rule, cancellationToken);
        if (_dispatcher is not null)
        {
            // The rule is already stored locally at this point. A push failure is wrapped together
            // with the new id, and administrative activity is not recorded.
            try
            {
                await _dispatcher.PushRuleAsync(rule, cancellationToken);
            }
            catch (Exception exception)
            {
                throw new PendingAdministrativeMutationException(rule.Id, exception);
            }
        }

        _ownerPinService.RecordAdministrativeActivity();
        return rule.Id;
    }

    public async Task ArchiveRuleAsync(Guid id, CancellationToken cancellationToken = default)
    {
        EnsureAccess();
        var now = DateTime.UtcNow;
        // The rule is archived first and then reloaded, so the pushed entity carries the archived
        // state. If it cannot be reloaded, a validation exception follows the archive call.
        await _ruleRepository.ArchiveAsync(id, now, cancellationToken);
        var rule = await _ruleRepository.GetByIdAsync(id, cancellationToken)
            ?? throw new ChecklistValidationException("Правило не найдено.");
        if (_dispatcher is not null)
        {
            await _dispatcher.PushRuleAsync(rule, cancellationToken);
        }
        _ownerPinService.RecordAdministrativeActivity();
    }

    private bool HasAdministrativeAccess()
        => AdministrativeAccess.IsAllowed(_ownerPinService, _sessionContext);

    private void EnsureAccess()
    {
        if (!HasAdministrativeAccess())
        {
            throw new ChecklistValidationException(
                "Административная сессия завершена. Войдите снова.");
        }
    }

    /// <summary>
    /// Trims both values and rejects an empty title or body, or one over the limit, with one shared
    /// message. A whitespace-only title trims to length 0 and is rejected.
    /// </summary>
    private static (string Title, string Body) Validate(string title, string body)
    {
        title = title.Trim();
        body = body.Trim();
        if (title.Length is > 200 or 0 || body.Length is > 4000 or 0)
        {
            throw new ChecklistValidationException("Проверьте заголовок и текст правила.");
        }

        return (title, body);
    }

    private async Task<TodayTaskState?> GetDailyRulesTaskAsync(
        DateOnly workDate,
        CancellationToken cancellationToken)
    {
        // Loads the full checklist for the date and takes the first task that matches. Null when
        // none matches.
        var checklist = await _checklistService.GetForDateAsync(
            workDate,
            cancellationToken);
        return checklist.Tasks.FirstOrDefault(DailyRulesTask.IsRequiredRulesTask);
    }

    private static DailyRuleDetails ToDetails(DailyRule rule) => new(
        rule.Id,
        rule.DisplayOrder,
        rule.Title,
        rule.Body,
        rule.IsActive,
        rule.CreatedAtUtc,
        rule.UpdatedAtUtc);
}
