/*
 * Runs the offline client services end to end through LocalClient on a SQLite file: schema
 * migration and backups, the Today list, history, daily rules, task and store settings, internal
 * tasks, reminders, PINs and owner monitoring. Each test starts and disposes its own client; the
 * clock and time zone are properties a test moves to cross a day or a reminder delay. Owner-only
 * actions are reached either through UnlockOwnerAsync or by putting an owner session into the
 * session context.
 */
using Microsoft.Data.Sqlite;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Tests;

/// <summary>
/// The offline jobs on a real SQLite file. The clock stands at Monday 14 December 2026, 09:00 UTC.
/// </summary>
public sealed class LocalChecklistTests
{
    [Fact]
    public async Task FreshDatabaseMigratesAndAnOlderOneMigratesAfterABackup()
    {
        using var client = await LocalClient.StartAsync();
        // A fresh database ends at schema version 9.
        Assert.Equal(9, await ScalarAsync(client, "SELECT Version FROM SchemaVersion"));

        // Setting the stored version back to 8 makes the next initialization treat the file as an
        // older database.
        await ScalarAsync(client, "UPDATE SchemaVersion SET Version = 8");
        // Releases pooled connections to the file before the initializer backs it up and migrates
        // it.
        SqliteConnection.ClearAllPools();
        await client.Initializer.InitializeAsync();

        Assert.Equal(9, await ScalarAsync(client, "SELECT Version FROM SchemaVersion"));
        // Exactly one backup whose name contains v8 shows that the old-version database was backed
        // up once during the migration.
        Assert.Single(Directory.GetFiles(client.Backups.BackupsDirectoryPath, "*v8*"));
    }

    [Fact]
    public async Task DailyBackupIsWrittenOnceAndRestoresTheDatabase()
    {
        using var client = await LocalClient.StartAsync();
        var task = await client.AddTaskAsync("Открыть кассу", TaskExecutionType.Checkbox);
        // The first daily backup returns the backup, and a second call on the same day returns
        // null.
        var backup = await client.Backups.CreateDailyBackupAsync();
        Assert.NotNull(backup);
        Assert.Null(await client.Backups.CreateDailyBackupAsync());

        // The tick is made after the backup, so restoring must undo it.
        await client.Today.SetCheckboxCompletionAsync(task, client.Date, true);
        SqliteConnection.ClearAllPools();
        await client.Backups.RestoreFromBackupAsync(backup!);

        Assert.False((await client.Today.GetForDateAsync(client.Date)).Tasks.Single(t => t.Id == task).IsCompleted);
    }

    [Fact]
    public async Task TodayTicksRecordsClimateAndAnswersMetrics()
    {
        using var client = await LocalClient.StartAsync();
        var task = await client.AddTaskAsync("Открыть кассу", TaskExecutionType.Checkbox);
        var climate = await client.AddTaskAsync("Замер", TaskExecutionType.TemperatureHumidity, TaskDayBlock.Morning);

        await client.Today.SetCheckboxCompletionAsync(task, client.Date, true);
        Assert.True((await client.Today.GetForDateAsync(client.Date)).Tasks.Single(t => t.Id == task).IsCompleted);

        // A non-numeric temperature is refused with a message naming the temperature, while "21,5"
        // with a comma is read as 21.5.
        var refused = await Assert.ThrowsAsync<ChecklistValidationException>(
            () => client.Today.SaveTemperatureHumidityAsync(climate, client.Date, "тепло", "40"));
        Assert.Contains("температуру", refused.Message);
        var saved = await client.Today.SaveTemperatureHumidityAsync(climate, client.Date, "21,5", "45");
        Assert.Equal(21.5m, saved.TemperatureC);
        Assert.True((await client.Today.GetForDateAsync(client.Date)).Tasks.Single(t => t.Id == climate).IsCompleted);

        var metric = await client.TaskManagement.CreateAsync(Draft("Посетители", TaskExecutionType.Number, TaskScheduleType.Daily) with { MetricUnit = "чел" });
        // The Draft-built metric refuses "12,5" and accepts "12", so with no fraction setting only
        // whole answers pass.
        Assert.False((await client.Today.SaveMetricAnswerAsync(metric, client.Date, "12,5")).IsValid);
        Assert.True((await client.Today.SaveMetricAnswerAsync(metric, client.Date, "12")).IsValid);
        Assert.Equal(12m, (await client.Today.GetForDateAsync(client.Date)).Tasks.Single(t => t.Id == metric).NumberAnswer);
    }

    [Fact]
    public async Task HistoryShowsAPastDaysCompletionsAndReadings()
    {
        using var client = await LocalClient.StartAsync();
        var yesterday = client.Date.AddDays(-1);
        var task = await client.AddTaskAsync("Открыть кассу", TaskExecutionType.Checkbox);
        var climate = await client.AddTaskAsync("Замер", TaskExecutionType.TemperatureHumidity, TaskDayBlock.Morning);
        await client.Today.SetCheckboxCompletionAsync(task, yesterday, true);
        await client.Today.SaveTemperatureHumidityAsync(climate, yesterday, "20", "50");

        var history = await client.History.GetDayAsync(yesterday);

        Assert.True(history.Tasks.Single(t => t.TaskDefinitionId == task).IsCompleted);
        Assert.Equal(50m, history.Tasks.Single(t => t.TaskDefinitionId == climate).ClimateReadings.Single().HumidityPercent);
        // With yesterday's records the only ones made, history opens on yesterday and not on
        // today.
        Assert.Equal(yesterday, await client.History.GetInitialDateAsync(client.Date));
    }

    [Fact]
    public async Task HistoryBackfillLeavesOutATaskAddedAfterTheDayInTheStoresTime()
    {
        // 10:00 at +03 is 07:00 UTC, which is Monday both in the store and in UTC, so client.Date
        // is that Monday.
        using var client = await LocalClient.StartAsync(new DateTimeOffset(2026, 12, 14, 10, 0, 0, TimeSpan.FromHours(3)));
        client.Clock.Zone = TimeZoneInfo.CreateCustomTimeZone("+03", TimeSpan.FromHours(3), "+03", "+03");
        var monday = client.Date;
        var ticked = await client.AddTaskAsync("Открыть кассу", TaskExecutionType.Checkbox);
        await client.Today.SetCheckboxCompletionAsync(ticked, monday, true);
        // Added on Tuesday at 00:30 in the store, 21:30 UTC on Monday.
        var addedAt = new DateTime(2026, 12, 14, 21, 30, 0, DateTimeKind.Utc);
        await client.Tasks.AddAsync(new Domain.Entities.TaskDefinition { Id = Guid.NewGuid(), Name = "Полить цветы", IsActive = true,
            DayBlock = TaskDayBlock.Day, ExecutionType = TaskExecutionType.Checkbox, ScheduleType = TaskScheduleType.Daily, CreatedAtUtc = addedAt, UpdatedAtUtc = addedAt });

        // Moving a day on and initializing again makes the client fill Monday's history.
        client.Clock.Now = client.Clock.Now.AddDays(1);
        await client.Initializer.InitializeAsync();

        // Only the ticked task is in Monday's history: the other task was created on Monday in UTC
        // but on Tuesday in the store's zone, and the store's day decides.
        Assert.Equal(ticked, Assert.Single((await client.History.GetDayAsync(monday)).Tasks).TaskDefinitionId);
    }

    [Fact]
    public async Task RulesAreReadAndConfirmedAndTheOwnerEditsThem()
    {
        using var client = await LocalClient.StartAsync();
        await Assert.ThrowsAsync<ChecklistValidationException>(() => client.DailyRules.CreateRuleAsync("Касса", "Считать дважды", true));
        // The owner adds the rules and the daily task that confirms them.
        await client.AddTaskAsync(DailyRulesTask.Name, TaskExecutionType.Checkbox);
        var rule = await client.DailyRules.CreateRuleAsync("Касса", "Считать дважды", true);
        Assert.Equal(rule, Assert.Single(await client.DailyRules.GetActiveRulesAsync()).Id);

        // Marking the rules read works with the owner PIN locked, and IsReadAsync turns from false
        // to true for that date.
        client.Pin.Lock();
        Assert.False(await client.DailyRules.IsReadAsync(client.Date));
        await client.DailyRules.MarkAsReadAsync(client.Date);
        Assert.True(await client.DailyRules.IsReadAsync(client.Date));

        await client.UnlockOwnerAsync();
        await client.DailyRules.UpdateRuleAsync(rule, "Касса", "Считать трижды", true);
        Assert.Equal("Считать трижды", (await client.DailyRules.GetAllRulesAsync()).Single(r => r.Id == rule).Body);
    }

    [Fact]
    public async Task TaskManagementAddsEditsDeactivatesAndArchives()
    {
        using var client = await LocalClient.StartAsync();
        await client.UnlockOwnerAsync();
        var id = await client.TaskManagement.CreateAsync(Draft("Полить цветы", TaskExecutionType.Checkbox, TaskScheduleType.Daily));
        await client.TaskManagement.UpdateAsync(id, Draft("Полить все цветы", TaskExecutionType.Checkbox, TaskScheduleType.Daily));
        Assert.Contains(await TodayNamesAsync(client, client.Date), name => name == "Полить все цветы");

        // Deactivating hides the task from Today; archiving also drops it from GetAllAsync, after
        // which activating it again is refused.
        await client.TaskManagement.SetActiveAsync(id, false);
        Assert.DoesNotContain("Полить все цветы", await TodayNamesAsync(client, client.Date));
        await client.TaskManagement.ArchiveAsync(id);
        Assert.DoesNotContain(await client.TaskManagement.GetAllAsync(), task => task.Id == id);
        await Assert.ThrowsAsync<ChecklistValidationException>(() => client.TaskManagement.SetActiveAsync(id, true));
    }

    [Fact]
    public async Task SchedulesApplyOnTheirWeekdayWindowAndDate()
    {
        using var client = await LocalClient.StartAsync();
        await client.UnlockOwnerAsync();
        // The client date is Monday 14 December 2026, so the 16th is a Wednesday, the 17th a
        // Thursday and the 18th a Friday; day 15 with a 3-day window covers the 15th to the 17th,
        // so the monthly task shows on the 17th but not on the 18th.
        await client.TaskManagement.CreateAsync(Draft("Еженедельная", TaskExecutionType.Checkbox, TaskScheduleType.Weekly) with { ScheduledDayOfWeek = DayOfWeek.Wednesday });
        await client.TaskManagement.CreateAsync(Draft("Ежемесячная", TaskExecutionType.Checkbox, TaskScheduleType.Monthly) with { ScheduledDayOfMonth = 15, MonthlyWindowDays = 3 });
        await client.TaskManagement.CreateAsync(Draft("Разовая", TaskExecutionType.Checkbox, TaskScheduleType.OneTime) with { OneTimeDate = new DateOnly(2026, 12, 18) });

        Assert.Contains("Еженедельная", await TodayNamesAsync(client, new DateOnly(2026, 12, 16)));
        Assert.DoesNotContain("Еженедельная", await TodayNamesAsync(client, new DateOnly(2026, 12, 17)));
        Assert.Contains("Ежемесячная", await TodayNamesAsync(client, new DateOnly(2026, 12, 17)));
        Assert.DoesNotContain("Ежемесячная", await TodayNamesAsync(client, new DateOnly(2026, 12, 18)));
        Assert.DoesNotContain("Разовая", await TodayNamesAsync(client, new DateOnly(2026, 12, 17)));
        Assert.Contains("Разовая", await TodayNamesAsync(client, new DateOnly(2026, 12, 18)));
    }

    [Fact]
    public async Task StoreSettingsAreStoredAndAnInternalTaskShowsOnItsDateOnly()
    {
        using var client = await LocalClient.StartAsync();
        var settings = await client.StoreSettings.GetAsync();
        settings.ClimateModuleEnabled = false;
        // Changing store settings is refused until the owner is unlocked.
        await Assert.ThrowsAsync<ChecklistValidationException>(() => client.StoreSettings.UpdateAsync(settings));
        await client.UnlockOwnerAsync();
        await client.StoreSettings.UpdateAsync(settings);
        Assert.False((await client.StoreSettings.GetAsync()).ClimateModuleEnabled);

        var date = client.Date.AddDays(2);
        // With false as the second argument the same draft is refused, and with true it is
        // created.
        await Assert.ThrowsAsync<ChecklistValidationException>(() => client.InternalTasks.CreateAsync(new StoreInternalTaskDraft("Принять поставку", null, date, new TimeOnly(14, 0)), false));
        await client.InternalTasks.CreateAsync(new StoreInternalTaskDraft("Принять поставку", null, date, new TimeOnly(14, 0)), true);

        Assert.DoesNotContain("Принять поставку", await TodayNamesAsync(client, date.AddDays(-1)));
        // On its date the internal task appears in the Scheduled block; it is absent the day
        // before and the day after.
        var onDate = (await client.Today.GetForDateAsync(date)).Tasks.Single(t => t.Name == "Принять поставку");
        Assert.Equal(TaskDayBlock.Scheduled, onDate.DayBlock);
        await client.Today.SetCheckboxCompletionAsync(onDate.Id, date, true);
        Assert.DoesNotContain("Принять поставку", await TodayNamesAsync(client, date.AddDays(1)));
    }

    [Fact]
    public async Task InternalTaskIsRefusedWithTheModuleOffAndOutsideTheStoresWorkplace()
    {
        using var client = await LocalClient.StartAsync();
        var draft = new StoreInternalTaskDraft("Принять поставку", null, client.Date.AddDays(1), null);
        var settings = await client.Settings.GetAsync();
        settings.InternalTasksModuleEnabled = false;
        await client.Settings.UpdateAsync(settings);

        // With the internal-tasks module off, creation fails with DeniedMessage.
        var moduleOff = await Assert.ThrowsAsync<ChecklistValidationException>(() => client.InternalTasks.CreateAsync(draft, true));
        Assert.Equal(StoreInternalTaskAccess.DeniedMessage, moduleOff.Message);

        settings.InternalTasksModuleEnabled = true;
        await client.Settings.UpdateAsync(settings);
        // With the module back on, a session from an owner's user account is refused with the same
        // message.
        client.Sessions.SetSession(OwnerSession());
        var ownerAccount = await Assert.ThrowsAsync<ChecklistValidationException>(() => client.InternalTasks.CreateAsync(draft, true));
        Assert.Equal(StoreInternalTaskAccess.DeniedMessage, ownerAccount.Message);
    }

    [Fact]
    public async Task ReminderReportsADueTimedTaskAndSnoozes()
    {
        // The clock stands at 11:05 UTC, five minutes past the task's 11:00 time.
        using var client = await LocalClient.StartAsync(new DateTimeOffset(2026, 12, 14, 11, 5, 0, TimeSpan.Zero));
        await client.AddTaskAsync("Проветрить зал", TaskExecutionType.Checkbox, at: new TimeOnly(11, 0));
        var snapshot = await client.Today.GetForDateAsync(client.Date);

        var first = client.Reminders.Evaluate(snapshot);
        Assert.Equal(new TimeOnly(11, 0), first.Notification!.ScheduledTime);
        // Evaluating the same snapshot again gives no second notification.
        Assert.Null(client.Reminders.Evaluate(snapshot).Notification);

        client.Reminders.CompleteActiveReminder(first.Notification.TaskDefinitionId, TaskReminderAction.SnoozeTenMinutes);
        Assert.Null(client.Reminders.Evaluate(snapshot).Notification);
        // Eleven minutes passes the ten-minute snooze, so the task comes back as reminder number
        // 2.
        client.Clock.Now = client.Clock.Now.AddMinutes(11);
        Assert.Equal(2, client.Reminders.Evaluate(snapshot).Notification!.ReminderNumber);
    }

    [Fact]
    public async Task OwnerPinIsCreatedRefusesAWrongPinAndUnlocks()
    {
        using var client = await LocalClient.StartAsync();
        Assert.True((await client.Pin.CreatePinAsync("2580", "2580")).Succeeded);
        client.Pin.Lock();

        // A wrong PIN fails and leaves the administrative session locked; the right PIN then
        // unlocks it.
        var wrong = await client.Pin.UnlockAsync("1111");
        Assert.False(wrong.Succeeded);
        Assert.False(client.Pin.IsAdministrativeSessionUnlocked);
        Assert.True((await client.Pin.UnlockAsync("2580")).Succeeded);
        Assert.True(client.Pin.IsAdministrativeSessionUnlocked);
    }

    [Fact]
    public async Task ServicePinRecoveryChecksTheServicePinWithoutASession()
    {
        using var client = await LocalClient.StartAsync();
        await client.Pin.CreatePinAsync("2580", "2580");
        // As ClientServiceRegistration builds it: the session context is always handed in.
        var reset = new ServicePinResetService(client.Security, client.Pin, client.Time, client.Sessions);

        // With no session set, the wrong service PIN gets this message and raises
        // FailedServicePinAttempts to 1.
        Assert.Equal("Неверный сервисный PIN", (await reset.AuthorizeResetAsync("0000")).ErrorMessage);
        Assert.Equal(1, (await client.Security.GetAsync())!.FailedServicePinAttempts);
    }

    [Fact]
    public async Task OwnerMonitoringShowsTheDayAndTheLatestClimate()
    {
        using var client = await LocalClient.StartAsync();
        var climate = await client.AddTaskAsync("Замер", TaskExecutionType.TemperatureHumidity, TaskDayBlock.Morning);
        await client.Today.SaveTemperatureHumidityAsync(climate, client.Date, "19", "55");

        // Monitoring is refused until the session context holds an owner session.
        await Assert.ThrowsAsync<ChecklistValidationException>(() => client.Monitoring.GetDayAsync(client.Date));
        client.Sessions.SetSession(OwnerSession());
        var day = await client.Monitoring.GetDayAsync(client.Date);

        Assert.Equal(55m, day.LatestClimate.HumidityPercent);
        Assert.True(day.Day.Tasks.Single(t => t.TaskDefinitionId == climate).IsCompleted);
    }

    /// <summary>
    /// An online owner-account session in the default ZALDEREL organization with one store
    /// location, whose id is also passed as the last argument.
    /// </summary>
    private static OnlineSession OwnerSession() =>
        new(Guid.NewGuid(), Guid.NewGuid(), null, RuntimePrincipalType.UserAccount, "Владелец",
            DefaultOrganizationScope.DefaultZalderelOrganizationId, "ZALDEREL", EmployeeRole.Owner, PlatformRole.None,
            [new OnlineStoreLocation(DefaultOrganizationScope.DefaultNovorossiyskLocationId, "Новороссийск")],
            DefaultOrganizationScope.DefaultNovorossiyskLocationId);

    /// <summary>
    /// An active Day-block draft with an empty second argument and the four remaining settings
    /// null; tests add schedule details to it with a with expression.
    /// </summary>
    private static TaskDefinitionDraft Draft(string name, TaskExecutionType type, TaskScheduleType schedule) =>
        new(name, "", true, TaskDayBlock.Day, type, schedule, null, null, null, null);

    private static async Task<IReadOnlyList<string>> TodayNamesAsync(LocalClient client, DateOnly date) =>
        (await client.Today.GetForDateAsync(date)).Tasks.Select(t => t.Name).ToList();

    private static async Task<long> ScalarAsync(LocalClient client, string sql)
    {
        // Opens a separate connection to the database file, so the query reads what the client has
        // written to disk.
        await using var connection = new SqliteConnection("Data Source=" + client.Database.DatabasePath);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Convert.ToInt64 turns the null that ExecuteScalarAsync gives for a statement with no
        // result row into 0, so UPDATE statements can also go through this helper.
        return Convert.ToInt64(await command.ExecuteScalarAsync());
    }
}
