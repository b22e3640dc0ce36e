namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// How reminders reach the today checklist in the main window.
/// </summary>
public interface IReminderChecklistNavigator
{
    Task RefreshTodayAsync(DateOnly workDate);

    Task OpenTaskAsync(DateOnly workDate, Guid taskDefinitionId);
}
