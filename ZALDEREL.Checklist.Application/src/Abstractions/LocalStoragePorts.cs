/*
 * Declares the ports through which the application layer reaches local storage. It has
 * repositories for organizations, locations, employee access, daily rules, store and security
 * settings, task history and one-time tasks. It also has stores for server revisions, application
 * settings, database setup and backups, bootstrap data, device identity, revoked-device work, the
 * sync outbox, diagnostics, the installation id and startup registration. Repositories such as
 * IDailyRuleRepository take no location argument. The outbox, diagnostic and device calls instead
 * take the device and location ids explicitly.
 */
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Abstractions;

public interface IOrganizationRepository
{
    Task<Organization?> GetByIdAsync(Guid organizationId, CancellationToken cancellationToken = default);
}

public interface IStoreLocationRepository
{
    Task<StoreLocation?> GetByIdAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
}

public interface IEmployeeRepository;

/// <summary>
/// Answers whether one employee may work at one location, as a plain bool.
/// </summary>
public interface IEmployeeStoreLocationRepository
{
    Task<bool> HasAccessAsync(Guid employeeId, Guid storeLocationId, CancellationToken cancellationToken = default);
}

/// <summary>
/// There is no delete: ArchiveAsync records when a rule was archived. GetAllAsync's includeInactive
/// flag defaults to false.
/// </summary>
public interface IDailyRuleRepository
{
    Task<IReadOnlyList<DailyRule>> GetAllAsync(bool includeInactive = false, CancellationToken cancellationToken = default);
    Task<DailyRule?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task AddAsync(DailyRule rule, CancellationToken cancellationToken = default);
    Task UpdateAsync(DailyRule rule, CancellationToken cancellationToken = default);
    Task ArchiveAsync(Guid id, DateTime archivedAtUtc, CancellationToken cancellationToken = default);
}

/// <summary>
/// Unlike ISecuritySettingsRepository, GetAsync here returns a non-nullable value, and there is no
/// AddAsync.
/// </summary>
public interface IStoreSettingsRepository
{
    Task<StoreSettings> GetAsync(CancellationToken cancellationToken = default);
    Task UpdateAsync(StoreSettings settings, CancellationToken cancellationToken = default);
}

/// <summary>
/// GetAsync may return null. Creating the settings with AddAsync and changing them with UpdateAsync
/// are separate calls.
/// </summary>
public interface ISecuritySettingsRepository
{
    Task<SecuritySettings?> GetAsync(CancellationToken cancellationToken = default);
    Task AddAsync(SecuritySettings settings, CancellationToken cancellationToken = default);
    Task UpdateAsync(SecuritySettings settings, CancellationToken cancellationToken = default);
}

public interface ITaskHistorySnapshotRepository
{
    Task<IReadOnlyList<TaskHistorySnapshot>> GetForDateAsync(DateOnly workDate, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the day's task definitions and a capture time. GetLatestDateAsync searches for
    /// snapshot dates bounded by maximumDate and returns null when it finds none.
    /// </summary>
    Task EnsureForDateAsync(DateOnly workDate, IReadOnlyCollection<TaskDefinition> taskDefinitions, DateTime capturedAtUtc, CancellationToken cancellationToken = default);
    Task<DateOnly?> GetLatestDateAsync(DateOnly maximumDate, CancellationToken cancellationToken = default);
}

public interface IStoreInternalTaskRepository
{
    Task AddAsync(TaskDefinition task, CancellationToken cancellationToken = default);
}

public interface IOneTimeTaskLifecycleRepository
{
    /// <summary>
    /// Retires the one-time tasks that are done and returns how many.
    /// </summary>
    Task<int> CloseResolvedAsync(DateOnly storeDate, DateTimeOffset observedAt, CancellationToken cancellationToken = default);
}

/// <summary>
/// The last revision the server confirmed for an entity; entityType holds a ServerSyncEntityType.
/// </summary>
public interface IServerRevisionProvider
{
    /// <summary>
    /// A revision is keyed by entity type, entity id and location together. Both the read and the
    /// accepted value are nullable.
    /// </summary>
    Task<long?> GetAsync(int entityType, Guid entityId, Guid locationId, CancellationToken cancellationToken = default);
    Task AcceptAsync(int entityType, Guid entityId, Guid locationId, long? serverRevision, CancellationToken cancellationToken = default);
}

public interface IApplicationSettingsStore
{
    Task<ApplicationSettings> GetAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(ApplicationSettings settings, CancellationToken cancellationToken = default);
}

public interface IApplicationDatabaseInitializer
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Daily, manual and before-migration backups are separate calls. Only the daily one can return
/// null. The before-migration one is told the source and target schema versions.
/// </summary>
public interface IDatabaseBackupService
{
    string DatabasePath { get; }
    string BackupsDirectoryPath { get; }

    /// <summary>
    /// Null when today's copy already exists.
    /// </summary>
    Task<string?> CreateDailyBackupAsync(CancellationToken cancellationToken = default);
    Task<string> CreateManualBackupAsync(CancellationToken cancellationToken = default);
    Task<string> CreateBeforeMigrationBackupAsync(int sourceVersion, int targetVersion, CancellationToken cancellationToken = default);
    Task RestoreFromBackupAsync(string backupPath, CancellationToken cancellationToken = default);
}

public interface ILocalStoreBootstrapApplier
{
    Task<LocalStoreBootstrapResult> ApplyAsync(StoreBootstrapData data, CancellationToken cancellationToken = default);
}

public interface ILocalStoreDeviceIdentityProvider
{
    /// <summary>
    /// Both reads are nullable. The identity is looked up by device and location together, while
    /// the last successful sync time is per location only.
    /// </summary>
    Task<StoreDeviceIdentity?> GetAsync(Guid storeDeviceId, Guid storeLocationId, CancellationToken cancellationToken = default);
    Task<DateTimeOffset?> GetLastSuccessfulSyncAtUtcAsync(Guid storeLocationId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Moves a revoked device's unsent work aside before its binding is deleted.
/// </summary>
public interface IRevokedStoreDeviceWorkspace
{
    Task RetireAsync(StoreDeviceBinding binding, CancellationToken cancellationToken);
}

/// <summary>
/// Every call is scoped by device and location together. GetPendingExcludingAsync reads at most
/// limit pending items, skipping the excluded operation ids. ApplyResultsAsync records per-item
/// server results. MarkAttemptDeferredAsync stamps the given operations with an attempt time and an
/// error code, without any result list.
/// </summary>
public interface IStoreSyncOutboxRepository
{
    Task<IReadOnlyList<StoreSyncOutboxItem>> GetPendingExcludingAsync(Guid storeDeviceId, Guid storeLocationId, int limit, IReadOnlyCollection<Guid> excludedOperationIds, CancellationToken cancellationToken = default);
    Task ApplyResultsAsync(Guid storeDeviceId, Guid storeLocationId, IReadOnlyList<Contracts.Sync.StoreSyncPushItemResultDto> results, DateTime attemptedAtUtc, CancellationToken cancellationToken = default);
    Task MarkAttemptDeferredAsync(Guid storeDeviceId, Guid storeLocationId, IReadOnlyCollection<Guid> operationIds, DateTime attemptedAtUtc, string errorCode, CancellationToken cancellationToken = default);
    Task<StoreSyncOutboxSummary> GetSummaryAsync(Guid storeDeviceId, Guid storeLocationId, CancellationToken cancellationToken = default);
}

public interface IStoreSyncDiagnosticSource
{
    /// <summary>
    /// Returns the pending count together with a nullable oldest creation time, for one device and
    /// location.
    /// </summary>
    Task<(int Count, DateTimeOffset? OldestCreatedAtUtc)> ReadPendingAsync(Guid storeDeviceId, Guid storeLocationId, CancellationToken cancellationToken);
}

public interface IInstallationIdentityStore
{
    Task<Guid> GetOrCreateAsync(CancellationToken cancellationToken = default);
}

public interface IWindowsStartupService
{
    Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default);
}
