/*
 * Guards changes to task completion by work date. Restricted principals are a store-device session
 * or active owner-delegated employee mode. They cannot change completion for a date before today
 * when the store forbids previous-day completion. An unlocked administrative session lifts the
 * restriction. The checks run cheapest first, so settings are read from the repository only once
 * the date is already in the past.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class StoreTaskCompletionPolicy : IStoreTaskCompletionPolicy
{
    private readonly IStoreSettingsRepository storeSettingsRepository;
    private readonly IOnlineSessionContext sessionContext;
    private readonly IOwnerPinService ownerPinService;
    private readonly TimeProvider timeProvider;
    private readonly IOwnerDelegatedEmployeeModeContext? delegatedMode;

    public StoreTaskCompletionPolicy(
        IStoreSettingsRepository storeSettingsRepository,
        IOnlineSessionContext sessionContext,
        IOwnerPinService ownerPinService,
        TimeProvider timeProvider,
        IOwnerDelegatedEmployeeModeContext? delegatedMode = null)
    {
        this.storeSettingsRepository = storeSettingsRepository;
        this.sessionContext = sessionContext;
        this.ownerPinService = ownerPinService;
        this.timeProvider = timeProvider;
        this.delegatedMode = delegatedMode;
    }

    public async Task EnsureCanChangeCompletionAsync(
        DateOnly workDate,
        CancellationToken cancellationToken = default)
    {
        if (!IsPrincipalRestricted() ||
            ownerPinService.IsAdministrativeSessionUnlocked)
        {
            return;
        }

        DateTimeOffset localNow = timeProvider.GetLocalNow();
        // The current date comes from local time, so a work date becomes "past" at local midnight.
        // For example, at 00:05 on the 11th, a work date of the 10th is less than the current
        // date, so when the setting is on it is rejected.
        DateOnly currentDate = DateOnly.FromDateTime(localNow.DateTime);
        if (workDate >= currentDate)
        {
            return;
        }

        StoreSettings settings =
            await storeSettingsRepository.GetAsync(cancellationToken);
        if (!settings.ForbidPreviousDayCompletion)
        {
            return;
        }

        throw new ChecklistValidationException(
            ProductTerminology.Current(
                "Выполнение задач за прошлый день запрещено настройками магазина.",
                "Выполнение задач за прошлый день запрещено настройками точки."));
    }

    private bool IsPrincipalRestricted()
    {
        // A missing session or a missing delegated-mode context counts as not restricted for its
        // own side of the check.
        return sessionContext.Session?.PrincipalType ==
                Models.RuntimePrincipalType.StoreDevice ||
            delegatedMode?.IsActive == true;
    }
}
