/*
 * Assembles the client's whole service graph by hand over a single SQLite file in a fresh temp
 * folder, driven by a fixed clock. Tests can then run the checklist, rules, settings, history,
 * monitoring and reminder services together against real storage. Every repository shares the same
 * database and location context. The online flag only switches which objects supply the location
 * and the employee. StartAsync is the way to get a ready client, because it also runs the database
 * initializer; Dispose releases pooled connections and deletes the folder.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Enums;
using ZALDEREL.Checklist.Infrastructure.Persistence;

namespace ZALDEREL.Checklist.Tests;

/// <summary>
/// The offline client as ClientServiceRegistration wires it with no backend address: one SQLite
/// file in a temp folder, the default store fixed as the current location, no employee; or, online,
/// the location and employee of the signed-in session.
/// </summary>
internal sealed class LocalClient : IDisposable
{
    /// <summary>
    /// Construction order matters: Time wraps the clock with the delegated-mode context before the
    /// database needs it, and each service is built after every object it takes, such as Today
    /// before DailyRules, and History, Climate and StoreSettings before Monitoring.
    /// </summary>
    public LocalClient(DateTimeOffset now, bool online = false)
    {
        // A new, uniquely named folder for each client keeps parallel tests from sharing one
        // database file.
        Folder = Directory.CreateTempSubdirectory("zalderel-tests-").FullName;
        Clock = new FixedClock(now);
        Sessions = new OnlineSessionContext(DefaultOrganizationScope.DefaultNovorossiyskLocationId);
        DelegatedMode = new OwnerDelegatedEmployeeModeContext(Sessions);
        Time = new OwnerDelegatedStoreTimeProvider(Clock, DelegatedMode);
        Database = new SqliteChecklistDatabase(Path.Combine(Folder, "zalderel-checklist.db"), Time);
        // With a backend the location and employee follow the session, as ClientServiceRegistration wires them.
        ICurrentLocationContext location = online ? Sessions : new FixedCurrentLocationContext(DefaultOrganizationScope.DefaultNovorossiyskLocationId);
        // Offline, the employee context is fixed at null. Online, the session object serves as
        // both the location and the employee context, so both change with sign-in.
        ICurrentEmployeeContext employee = online ? Sessions : new FixedCurrentEmployeeContext(null);
        Tasks = new SqliteTaskDefinitionRepository(Database, location, Sessions);
        Executions = new SqliteTaskExecutionRepository(Database, location, employee, Sessions);
        Readings = new SqliteTemperatureHumidityReadingRepository(Database, location, employee, Sessions);
        Snapshots = new SqliteTaskHistorySnapshotRepository(Database, location);
        Rules = new SqliteDailyRuleRepository(Database, location, Sessions);
        Settings = new SqliteStoreSettingsRepository(Database, location, Sessions);
        Security = new SqliteSecuritySettingsRepository(Database, location);
        Pin = new OwnerPinService(Security, Time, Sessions);
        // ClientRuntimeOptions carries the online flag into initialization.
        Initializer = new SqliteApplicationDatabaseInitializer(Database, Snapshots, location, new ClientRuntimeOptions(online));
        Backups = new SqliteDatabaseBackupService(Database.DatabasePath, timeProvider: Time);
        var policy = new StoreTaskCompletionPolicy(Settings, Sessions, Pin, Time, DelegatedMode);
        Today = new TodayChecklistService(Tasks, Executions, Readings, policy, Sessions, Time,
            new OneTimeTaskLifecycleService(new SqliteOneTimeTaskLifecycleRepository(Database, location, Sessions), Time), DelegatedMode);
        History = new TaskHistoryService(Tasks, Executions, Readings, Snapshots, Time);
        DailyRules = new DailyRulesService(Today, Rules, Pin, Sessions, null, DelegatedMode);
        TaskManagement = new TaskManagementService(Tasks, Pin, Sessions, null, location);
        // Settings changes go through NoDispatcher, so nothing is pushed anywhere.
        StoreSettings = new StoreSettingsService(Settings, new NoDispatcher(), Pin, Sessions);
        InternalTasks = new StoreInternalTaskService(new SqliteStoreInternalTaskRepository(Database, location, Sessions), Settings, Sessions, Time, DelegatedMode);
        Climate = new ClimateMonitoringService(Readings, Tasks);
        Monitoring = new OwnerStoreMonitoringService(History, Climate, StoreSettings, Sessions);
        Reminders = new LocalTaskReminderScheduler(new TimedTaskStateService(Time), Time);
    }

    public string Folder { get; }
    public FixedClock Clock { get; }
    public TimeProvider Time { get; }
    public OnlineSessionContext Sessions { get; }
    public OwnerDelegatedEmployeeModeContext DelegatedMode { get; }
    public SqliteChecklistDatabase Database { get; }
    public SqliteTaskDefinitionRepository Tasks { get; }
    public SqliteTaskExecutionRepository Executions { get; }
    public SqliteTemperatureHumidityReadingRepository Readings { get; }
    public SqliteTaskHistorySnapshotRepository Snapshots { get; }
    public SqliteDailyRuleRepository Rules { get; }
    public SqliteStoreSettingsRepository Settings { get; }
    public SqliteSecuritySettingsRepository Security { get; }
    public OwnerPinService Pin { get; }
    public SqliteApplicationDatabaseInitializer Initializer { get; }
    public SqliteDatabaseBackupService Backups { get; }
    public TodayChecklistService Today { get; }
    public TaskHistoryService History { get; }
    public DailyRulesService DailyRules { get; }
    public TaskManagementService TaskManagement { get; }
    public StoreSettingsService StoreSettings { get; }
    public StoreInternalTaskService InternalTasks { get; }
    public ClimateMonitoringService Climate { get; }
    public OwnerStoreMonitoringService Monitoring { get; }
    public LocalTaskReminderScheduler Reminders { get; }

    /// <summary>
    /// This is the date the time provider reports locally, not the UTC date of the fixed instant,
    /// so the two can differ near midnight.
    /// </summary>
    public DateOnly Date => DateOnly.FromDateTime(Time.GetLocalNow().DateTime);

    public static async Task<LocalClient> StartAsync(DateTimeOffset? now = null, bool online = false)
    {
        // Without an explicit instant, every client starts at the same fixed moment, 09:00 UTC, so
        // dated results are repeatable.
        var client = new LocalClient(now ?? new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.Zero), online);
        // The constructor alone leaves the database uninitialized, so a test that constructs
        // LocalClient directly must call InitializeAsync itself.
        await client.Initializer.InitializeAsync();
        return client;
    }

    public async Task UnlockOwnerAsync()
    {
        // This can be called repeatedly. The first call creates the fixed test PIN, entered twice
        // as its confirmation, and later calls unlock with that same PIN, so owner steps can
        // simply call this first.
        if (!(await Pin.GetStateAsync()).IsConfigured)
            await Pin.CreatePinAsync("2580", "2580");
        else
            await Pin.UnlockAsync("2580");
    }

    /// <summary>
    /// A fresh database has no tasks: the owner adds them in «Задачи».
    /// </summary>
    public async Task<Guid> AddTaskAsync(string name, TaskExecutionType type, TaskDayBlock block = TaskDayBlock.Day, TimeOnly? at = null)
    {
        // Unlocking first means the PIN service is in the unlocked state when TaskManagement
        // creates the task.
        await UnlockOwnerAsync();
        // The draft is always a daily schedule with an empty description; only the name, block,
        // execution type and optional time vary.
        return await TaskManagement.CreateAsync(new TaskDefinitionDraft(name, "", true, block, type, TaskScheduleType.Daily, at, null, null, null));
    }

    public void Dispose()
    {
        // Pooled connections would otherwise keep the SQLite file open, and deleting an open file
        // fails on Windows.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }

    /// <summary>
    /// The offline client's dispatcher: no session, so nothing leaves the machine.
    /// </summary>
    private sealed class NoDispatcher : IAdministrativeSyncDispatcher
    {
        /// <summary>
        /// Each push completes at once without doing anything.
        /// </summary>
        public Task PushTaskAsync(Domain.Entities.TaskDefinition task, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task PushRuleAsync(Domain.Entities.DailyRule rule, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task PushStoreSettingsAsync(Domain.Entities.StoreSettings settings, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
