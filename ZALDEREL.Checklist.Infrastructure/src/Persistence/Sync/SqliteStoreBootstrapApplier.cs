/*
 * Applies a server snapshot for one store location to the local SQLite database inside a single
 * transaction. It refuses when unsent local work exists and protects local rows that changed since
 * their last sync. ApplyAsync first screens the sync outbox and the bootstrap state. It then
 * upserts organization, location and employees through UpsertScopeAsync, and walks definitions,
 * rules, settings, executions, readings and history snapshots. CanOverwriteAsync compares a
 * SHA-256 hash of each local row with the hash stored in its ServerSyncRecord, and SetSyncAsync
 * records the incoming hash after a write; revisions are left out of the hashed shapes so that
 * equal content hashes alike.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Contracts.Sync;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

/// <summary>
/// Holds only the injected database factory and clock between calls; each ApplyAsync opens and
/// disposes its own context.
/// </summary>
public sealed class SqliteStoreBootstrapApplier : ILocalStoreBootstrapApplier
{
    private readonly SqliteChecklistDatabase database; private readonly TimeProvider timeProvider;

    public SqliteStoreBootstrapApplier(SqliteChecklistDatabase database, TimeProvider timeProvider)
    {
        this.database = database;
        this.timeProvider = timeProvider;
    }

    /// <summary>
    /// Returns RejectedPendingLocalChanges with zero conflicts and commits nothing when the outbox
    /// or existing local data forbid a bootstrap. Otherwise it commits and returns Applied, or
    /// AppliedWithProtectedLocalChanges with the number of incoming rows it skipped. Skipped rows
    /// keep their old sync record, so they stay protected on the next bootstrap as well.
    /// </summary>
    public async Task<LocalStoreBootstrapResult> ApplyAsync(StoreBootstrapData data, CancellationToken cancellationToken = default)
    {
        await using var context = database.CreateContext();
        // Every SaveChangesAsync below, including those in UpsertScopeAsync, runs inside this
        // transaction and only becomes durable at CommitAsync, so an exception anywhere rolls back
        // the scope upsert too.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        var pending = await context.StoreSyncOutbox.AsNoTracking()
            .Where(x => x.StoreLocationId == data.Location.Id)
            .ToListAsync(cancellationToken);
        // Only SaveMetricAnswer entries that have already ended in PermanentFailure or Conflict
        // are tolerated; any other mutation type, or a metric answer in any other status, refuses
        // the whole bootstrap.
        if (pending.Any(x => x.MutationType != StoreSyncMutationType.SaveMetricAnswer
            || x.Status is not (StoreSyncOutboxStatus.PermanentFailure or StoreSyncOutboxStatus.Conflict)))
        {
            await transaction.RollbackAsync(cancellationToken);
            return new LocalStoreBootstrapResult(
                LocalStoreBootstrapStatus.RejectedPendingLocalChanges, 0);
        }
        // Ids and (definition, work date) keys of the tolerated metric answers; incoming
        // executions and history snapshots matching them are skipped so the local answer is not
        // overwritten.
        var pendingMetricIds = new HashSet<Guid>();
        var pendingMetricKeys =
            new HashSet<(Guid TaskDefinitionId, DateOnly WorkDate)>();
        foreach (var entity in pending)
        {
            MetricAnswerMutationDto? payload;
            // A payload that fails to parse is treated like a null one and refuses the bootstrap
            // instead of throwing.
            try { payload = JsonSerializer.Deserialize<MetricAnswerMutationDto>(entity.Payload); }
            catch (JsonException) { payload = null; }
            // Each tolerated entry must name its execution, definition and work date, and its
            // execution id must equal the outbox row's EntityId, or the bootstrap is refused.
            if (payload is null ||
                payload.TaskExecutionId == Guid.Empty ||
                payload.TaskDefinitionId == Guid.Empty ||
                payload.WorkDate == default ||
                payload.TaskExecutionId != entity.EntityId)
            {
                await transaction.RollbackAsync(cancellationToken);
                return new LocalStoreBootstrapResult(
                    LocalStoreBootstrapStatus.RejectedPendingLocalChanges, 0);
            }
            pendingMetricIds.Add(payload.TaskExecutionId);
            pendingMetricKeys.Add(
                (payload.TaskDefinitionId, payload.WorkDate));
        }
        var state = await context.StoreBootstrapStates.SingleOrDefaultAsync(
            x => x.StoreLocationId == data.Location.Id, cancellationToken);
        // A location with no bootstrap state that already holds definitions or daily rules is
        // refused; only an empty store or one bootstrapped before can take a snapshot.
        var hasLocalDefinitions = await context.TaskDefinitions.AnyAsync(x => x.StoreLocationId == data.Location.Id, cancellationToken)
            || await context.DailyRules.AnyAsync(x => x.StoreLocationId == data.Location.Id, cancellationToken);
        if (state is null && hasLocalDefinitions)
        {
            await transaction.RollbackAsync(cancellationToken);
            return new LocalStoreBootstrapResult(LocalStoreBootstrapStatus.RejectedPendingLocalChanges, 0);
        }
        // One timestamp is shared by every sync record and the bootstrap state written in this
        // run.
        var now = timeProvider.GetUtcNow().UtcDateTime; var conflicts = 0;
        // Scope rows are overwritten without any hash check, so server values for organization,
        // location and employees replace local ones.
        await UpsertScopeAsync(context, data, cancellationToken);
        foreach (var incoming in data.TaskDefinitions)
        {
            // New ids are inserted; existing ones are replaced only when unchanged since their
            // last sync. Example: a definition synced at revision 7 stored hash H; a later local
            // rename makes Hash(ToBootstrap(local)) differ from H, so it counts as a conflict and
            // its record stays at revision 7 with hash H.
            var local = await context.TaskDefinitions.SingleOrDefaultAsync(x => x.Id == incoming.Id, cancellationToken);
            if (local is null) { local = ToEntity(incoming, data.Location.Id); context.TaskDefinitions.Add(local); }
            else if (!await CanOverwriteAsync(context, ServerSyncEntityType.TaskDefinition, incoming.Id, data.Location.Id, Hash(ToBootstrap(local)), cancellationToken)) { conflicts++; continue; }
            else Copy(incoming, local, data.Location.Id);
            // The stored hash is taken from the incoming record with Revision zeroed, matching
            // ToBootstrap, which passes 0, so the next run compares like with like.
            await SetSyncAsync(context, data, ServerSyncEntityType.TaskDefinition, incoming.Id, incoming.Revision, Hash(incoming with { Revision = 0 }), now, cancellationToken);
        }
        // Daily rules follow the same insert, check-or-skip and record steps as definitions.
        foreach (var incoming in data.DailyRules)
        {
            var local = await context.DailyRules.SingleOrDefaultAsync(x => x.Id == incoming.Id, cancellationToken);
            if (local is null) { local = ToEntity(incoming, data.Location.Id); context.DailyRules.Add(local); }
            else if (!await CanOverwriteAsync(context, ServerSyncEntityType.DailyRule, incoming.Id, data.Location.Id, Hash(ToBootstrap(local)), cancellationToken)) { conflicts++; continue; }
            else Copy(incoming, local, data.Location.Id);
            await SetSyncAsync(context, data, ServerSyncEntityType.DailyRule, incoming.Id, incoming.Revision, Hash(incoming with { Revision = 0 }), now, cancellationToken);
        }
        // When no bootstrap state exists yet, existing local settings are overwritten without a
        // hash check.
        var settings = data.StoreSettings; var localSettings = await context.StoreSettings.SingleOrDefaultAsync(x => x.StoreLocationId == data.Location.Id, cancellationToken);
        if (localSettings is null) { localSettings = ToEntity(settings); context.StoreSettings.Add(localSettings); }
        else if (state is not null && !await CanOverwriteAsync(
                     context, ServerSyncEntityType.StoreSettings,
                     data.Location.Id, data.Location.Id,
                     Hash(ToBootstrap(localSettings)), cancellationToken))
            conflicts++;
        else Copy(settings, localSettings);
        // The sync record is written only when the local settings now hash the same as the
        // incoming ones, so after a conflict the old record is kept and the local values stay
        // protected.
        if (localSettings is not null && Hash(ToBootstrap(localSettings)) == Hash(settings with { Revision = 0 })) await SetSyncAsync(context, data, ServerSyncEntityType.StoreSettings, data.Location.Id, settings.Revision, Hash(settings with { Revision = 0 }), now, cancellationToken);
        // Writes scope, definitions, rules and settings before executions and readings, which
        // carry a TaskDefinitionId, are added.
        await context.SaveChangesAsync(cancellationToken);
        foreach (var incoming in data.TaskExecutions)
        {
            // An execution matching a tolerated metric answer by id or by (definition, work date)
            // is skipped and counted as a conflict, even when no local row exists.
            if (pendingMetricIds.Contains(incoming.Id) ||
                pendingMetricKeys.Contains(
                    (incoming.TaskDefinitionId, incoming.WorkDate)))
            { conflicts++; continue; }
            var local = await context.TaskExecutions.SingleOrDefaultAsync(x => x.Id == incoming.Id, cancellationToken);
            if (local is null) { local = ToEntity(incoming); context.TaskExecutions.Add(local); }
            else if (!await CanOverwriteAsync(context, ServerSyncEntityType.TaskExecution, incoming.Id, data.Location.Id, Hash(ToBootstrap(local)), cancellationToken)) { conflicts++; continue; }
            else Copy(incoming, local);
            await SetSyncAsync(context, data, ServerSyncEntityType.TaskExecution, incoming.Id, incoming.Revision, Hash(incoming with { Revision = 0 }), now, cancellationToken);
        }
        foreach (var incoming in data.TemperatureHumidityReadings)
        {
            // Readings use ReadingHash instead of the JSON hash for both the local check and the
            // stored record.
            var local = await context.TemperatureHumidityReadings.SingleOrDefaultAsync(x => x.Id == incoming.Id, cancellationToken);
            if (local is null) { local = ToEntity(incoming); context.TemperatureHumidityReadings.Add(local); }
            else if (!await CanOverwriteAsync(context, ServerSyncEntityType.TemperatureHumidityReading, incoming.Id, data.Location.Id, ReadingHash(local), cancellationToken)) { conflicts++; continue; }
            else Copy(incoming, local);
            await SetSyncAsync(context, data, ServerSyncEntityType.TemperatureHumidityReading, incoming.Id, incoming.Revision, ReadingHash(incoming), now, cancellationToken);
        }
        foreach (var incoming in data.TaskHistorySnapshots)
        {
            // A snapshot for the same definition and day as a tolerated metric answer is skipped
            // and counted as a conflict.
            if (pendingMetricKeys.Contains(
                    (incoming.TaskDefinitionId, incoming.WorkDate)))
            { conflicts++; continue; }
            // Falls back to the (definition, work date) pair so a local snapshot with another id
            // for the same day is compared instead of added a second time.
            var local = await context.TaskHistorySnapshots.SingleOrDefaultAsync(x => x.Id == incoming.Id, cancellationToken)
                ?? await context.TaskHistorySnapshots.SingleOrDefaultAsync(
                    x => x.TaskDefinitionId == incoming.TaskDefinitionId &&
                         x.WorkDate == incoming.WorkDate,
                    cancellationToken);
            // Snapshots are never overwritten: a new one is inserted with a null server revision,
            // an identical one is left alone without touching its sync record, and a differing one
            // only raises the conflict count.
            if (local is null) { context.TaskHistorySnapshots.Add(ToEntity(incoming)); await SetSyncAsync(context, data, ServerSyncEntityType.TaskHistorySnapshot, incoming.Id, null, Hash(incoming), now, cancellationToken); }
            else if (Hash(ToBootstrap(local)) != Hash(incoming)) conflicts++;
        }

        // The state is created on the first successful bootstrap and keeps its CreatedAtUtc
        // afterwards; HistoryFromDate and the sync times are refreshed on every committed run,
        // including one with conflicts.
        if (state is null)
        {
            state = new StoreBootstrapState
            {
                StoreLocationId = data.Location.Id,
                OrganizationId = data.OrganizationId,
                CreatedAtUtc = now
            };
            context.StoreBootstrapStates.Add(state);
        }
        state.HistoryFromDate = data.HistoryFromDate;
        state.LastSuccessfulSyncAtUtc = now;
        state.UpdatedAtUtc = now;
        await context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return conflicts == 0 ? new(LocalStoreBootstrapStatus.Applied, 0) : new(LocalStoreBootstrapStatus.AppliedWithProtectedLocalChanges, conflicts);
    }

    /// <summary>
    /// Upserts the organization, the location, its employees and their location links, copying
    /// server values over local ones. A new organization takes the location's CreatedAtUtc and the
    /// organization is always marked active. Each stage saves before the next, so links are added
    /// after the employees they point at are written.
    /// </summary>
    private static async Task UpsertScopeAsync(ChecklistDbContext db, StoreBootstrapData data, CancellationToken ct)
    {
        var org = await db.Organizations.SingleOrDefaultAsync(x => x.Id == data.OrganizationId, ct);
        if (org is null) { org = new Organization { Id = data.OrganizationId, CreatedAtUtc = data.Location.CreatedAtUtc }; db.Organizations.Add(org); }
        org.Name = data.OrganizationName; org.IsActive = true; org.UpdatedAtUtc = data.GeneratedAtUtc.UtcDateTime;
        var location = await db.StoreLocations.SingleOrDefaultAsync(x => x.Id == data.Location.Id, ct);
        if (location is null) { location = new StoreLocation { Id = data.Location.Id, CreatedAtUtc = data.Location.CreatedAtUtc }; db.StoreLocations.Add(location); }
        location.OrganizationId = data.OrganizationId; location.Name = data.Location.Name; location.IsActive = data.Location.IsActive; location.DisplayOrder = data.Location.DisplayOrder; location.UpdatedAtUtc = data.Location.UpdatedAtUtc; await db.SaveChangesAsync(ct);
        foreach (var item in data.Employees)
        {
            var entity = await db.Employees.SingleOrDefaultAsync(x => x.Id == item.Id, ct);
            if (entity is null) { entity = new Employee { Id = item.Id }; db.Employees.Add(entity); }
            entity.OrganizationId = data.OrganizationId; entity.DisplayName = item.DisplayName; entity.Role = item.Role; entity.IsActive = item.IsActive; entity.CreatedAtUtc = item.CreatedAtUtc; entity.UpdatedAtUtc = item.UpdatedAtUtc;
        }
        await db.SaveChangesAsync(ct);
        foreach (var item in data.EmployeeLocations)
        {
            var entity = await db.EmployeeStoreLocations.SingleOrDefaultAsync(x => x.Id == item.Id, ct);
            if (entity is null) { entity = new EmployeeStoreLocation { Id = item.Id }; db.EmployeeStoreLocations.Add(entity); }
            entity.OrganizationId = data.OrganizationId; entity.EmployeeId = item.EmployeeId; entity.StoreLocationId = data.Location.Id; entity.IsActive = item.IsActive; entity.CreatedAtUtc = item.CreatedAtUtc; entity.UpdatedAtUtc = item.UpdatedAtUtc;
        }
        await db.SaveChangesAsync(ct);
    }
    /// <summary>
    /// True only when a sync record exists for this type, id and location and its hash equals the
    /// local row's current hash; a local row with no sync record is therefore never overwritten.
    /// </summary>
    private static async Task<bool> CanOverwriteAsync(ChecklistDbContext db, ServerSyncEntityType type, Guid id, Guid locationId, string localHash, CancellationToken ct) { var row = await db.ServerSyncRecords.AsNoTracking().SingleOrDefaultAsync(x => x.EntityType == type && x.EntityId == id && x.StoreLocationId == locationId, ct); return row is not null && row.ContentHash == localHash; }
    /// <summary>
    /// Creates or updates the record keyed by type, id and location; it is only tracked here and is
    /// written by the caller's next SaveChangesAsync. History snapshots pass a null revision.
    /// </summary>
    private static async Task SetSyncAsync(ChecklistDbContext db, StoreBootstrapData data, ServerSyncEntityType type, Guid id, long? revision, string hash, DateTime now, CancellationToken ct)
    {
        var row = await db.ServerSyncRecords.SingleOrDefaultAsync(x => x.EntityType == type && x.EntityId == id && x.StoreLocationId == data.Location.Id, ct);
        if (row is null) { row = new ServerSyncRecord { EntityType = type, EntityId = id, StoreLocationId = data.Location.Id }; db.ServerSyncRecords.Add(row); }
        row.OrganizationId = data.OrganizationId; row.ServerRevision = revision; row.ContentHash = hash; row.LastSyncedAtUtc = now;
    }

    private static readonly JsonSerializerOptions HashOptions = CreateHashOptions();
    /// <summary>
    /// Upper-case hex SHA-256 of the UTF-8 JSON form, 64 characters long; any change in
    /// serialization, such as field order or date format, changes every stored hash and makes all
    /// synced rows look locally changed.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(MetricCompatibleJson.Serialize(value, HashOptions))));
    /// <summary>
    /// Hashes a fixed pipe-joined text with ids in N format, the date as yyyyMMdd, measurements at
    /// two decimals and times as ticks, leaving the revision out. Example: temperatures 21.456 and
    /// 21.4551 both render as 21.46 and hash the same.
    /// </summary>
    private static string ReadingHash(BootstrapTemperatureHumidityReading x) => Hash(FormattableString.Invariant($"{x.Id:N}|{x.TaskDefinitionId:N}|{x.WorkDate:yyyyMMdd}|{x.TemperatureC:F2}|{x.HumidityPercent:F2}|{x.RecordedAtUtc.Ticks}|{x.RecordedAtUtcOffsetMinutes}|{x.CreatedAtUtc.Ticks}|{x.UpdatedAtUtc.Ticks}"));
    /// <summary>
    /// Routes local rows through ToBootstrap so local and incoming readings are hashed from the
    /// same text format.
    /// </summary>
    private static string ReadingHash(TemperatureHumidityReading x) => ReadingHash(ToBootstrap(x));

    /// <summary>
    /// The options handed to MetricCompatibleJson carry a converter that writes DateTime as ticks.
    /// </summary>
    private static JsonSerializerOptions CreateHashOptions() => new()
    {
        Converters = { new DateTimeTicksConverter() }
    };

    /// <summary>
    /// Writes a DateTime as its Ticks count, which leaves out DateTimeKind, so a UTC value and an
    /// unspecified one with equal ticks hash the same; Read rebuilds an unspecified DateTime from
    /// the number.
    /// </summary>
    private sealed class DateTimeTicksConverter : System.Text.Json.Serialization.JsonConverter<DateTime>
    {
        public override DateTime Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options) => new(reader.GetInt64());

        public override void Write(
            Utf8JsonWriter writer,
            DateTime value,
            JsonSerializerOptions options) =>
            writer.WriteNumberValue(value.Ticks);
    }
    private static TaskDefinition ToEntity(BootstrapTaskDefinition x, Guid locationId) { var e = new TaskDefinition(); Copy(x, e, locationId); return e; }
    /// <summary>
    /// Takes the store location from the caller, not the payload, and overwrites every mapped
    /// field, including IsDeleted and ArchivedAtUtc.
    /// </summary>
    private static void Copy(BootstrapTaskDefinition x, TaskDefinition e, Guid locationId) { e.Id=x.Id; e.StoreLocationId=locationId; e.AssignedEmployeeId=x.AssignedEmployeeId; e.Name=x.Name; e.Description=x.Description; e.IsActive=x.IsActive; e.DisplayOrder=x.DisplayOrder; e.DayBlock=x.DayBlock; e.ExecutionType=x.ExecutionType; e.ScheduleType=x.ScheduleType; e.ScheduledTime=x.ScheduledTime; e.ScheduledDayOfWeek=x.ScheduledDayOfWeek; e.ScheduledDayOfMonth=x.ScheduledDayOfMonth; e.MonthlyWindowDays=x.MonthlyWindowDays; e.MetricUnit=x.MetricUnit; e.NumberAllowsFraction=x.NumberAllowsFraction; e.NumberMinimum=x.NumberMinimum; e.NumberMaximum=x.NumberMaximum; e.AnswerRequired=x.AnswerRequired; e.TextMaxLength=x.TextMaxLength; e.OneTimeDate=x.OneTimeDate; e.IsDeleted=x.IsDeleted; e.ArchivedAtUtc=x.ArchivedAtUtc; e.CreatedAtUtc=x.CreatedAtUtc; e.UpdatedAtUtc=x.UpdatedAtUtc; }
    /// <summary>
    /// Projects a local row into the bootstrap shape with Revision 0 for hashing; arguments must
    /// follow the record's constructor order or hashes never match.
    /// </summary>
    private static BootstrapTaskDefinition ToBootstrap(TaskDefinition e) => new(e.Id,e.AssignedEmployeeId,e.Name,e.Description,e.IsActive,e.DisplayOrder,e.DayBlock,e.ExecutionType,e.ScheduleType,e.ScheduledTime,e.ScheduledDayOfWeek,e.ScheduledDayOfMonth,e.OneTimeDate,e.IsDeleted,e.ArchivedAtUtc,0,e.CreatedAtUtc,e.UpdatedAtUtc,e.MonthlyWindowDays,e.MetricUnit,e.NumberAllowsFraction,e.NumberMinimum,e.NumberMaximum,e.AnswerRequired,e.TextMaxLength);
    private static DailyRule ToEntity(BootstrapDailyRule x, Guid locationId) { var e = new DailyRule(); Copy(x, e, locationId); return e; }
    /// <summary>
    /// Like the definition copy, the store location comes from the caller rather than the payload.
    /// </summary>
    private static void Copy(BootstrapDailyRule x, DailyRule e, Guid locationId) { e.Id=x.Id; e.StoreLocationId=locationId; e.DisplayOrder=x.DisplayOrder; e.Title=x.Title; e.Body=x.Body; e.IsActive=x.IsActive; e.IsDeleted=x.IsDeleted; e.ArchivedAtUtc=x.ArchivedAtUtc; e.CreatedAtUtc=x.CreatedAtUtc; e.UpdatedAtUtc=x.UpdatedAtUtc; }
    private static BootstrapDailyRule ToBootstrap(DailyRule e) => new(e.Id,e.DisplayOrder,e.Title,e.Body,e.IsActive,e.IsDeleted,e.ArchivedAtUtc,0,e.CreatedAtUtc,e.UpdatedAtUtc);
    private static StoreSettings ToEntity(BootstrapStoreSettings x) { var e = new StoreSettings(); Copy(x, e); return e; }
    /// <summary>
    /// Unlike the other copies, the location id here comes from the incoming settings.
    /// </summary>
    private static void Copy(BootstrapStoreSettings x, StoreSettings e) { e.StoreLocationId=x.StoreLocationId; e.AutostartEnabled=x.AutostartEnabled; e.TrayEnabled=x.TrayEnabled; e.ForbidPreviousDayCompletion=x.ForbidPreviousDayCompletion; e.DailyTasksModuleEnabled=x.DailyTasksModuleEnabled; e.ClimateModuleEnabled=x.ClimateModuleEnabled; e.InternalTasksModuleEnabled=x.InternalTasksModuleEnabled; e.CreatedAtUtc=x.CreatedAtUtc; e.UpdatedAtUtc=x.UpdatedAtUtc; }
    private static BootstrapStoreSettings ToBootstrap(StoreSettings e) => new(e.StoreLocationId,e.AutostartEnabled,e.TrayEnabled,e.ForbidPreviousDayCompletion,e.DailyTasksModuleEnabled,e.ClimateModuleEnabled,e.InternalTasksModuleEnabled,0,e.CreatedAtUtc,e.UpdatedAtUtc);
    private static TaskExecution ToEntity(BootstrapTaskExecution x) { var e = new TaskExecution(); Copy(x, e); return e; }
    private static void Copy(BootstrapTaskExecution x, TaskExecution e) { e.Id=x.Id; e.TaskDefinitionId=x.TaskDefinitionId; e.CompletedByEmployeeId=x.CompletedByEmployeeId; e.WorkDate=x.WorkDate; e.Completed=x.Completed; e.CompletedAtUtc=x.CompletedAtUtc; e.CompletedAtUtcOffsetMinutes=x.CompletedAtUtcOffsetMinutes; e.NumberAnswer=x.NumberAnswer; e.TextAnswer=x.TextAnswer; e.CreatedAtUtc=x.CreatedAtUtc; e.UpdatedAtUtc=x.UpdatedAtUtc; }
    /// <summary>
    /// Revision 0 keeps the projection comparable with incoming executions hashed with Revision
    /// zeroed.
    /// </summary>
    private static BootstrapTaskExecution ToBootstrap(TaskExecution e) => new(e.Id,e.TaskDefinitionId,e.CompletedByEmployeeId,e.WorkDate,e.Completed,e.CompletedAtUtc,0,e.CreatedAtUtc,e.UpdatedAtUtc,e.CompletedAtUtcOffsetMinutes,e.NumberAnswer,e.TextAnswer);
    private static TemperatureHumidityReading ToEntity(BootstrapTemperatureHumidityReading x) { var e = new TemperatureHumidityReading(); Copy(x, e); return e; }
    private static void Copy(BootstrapTemperatureHumidityReading x, TemperatureHumidityReading e) { e.Id=x.Id; e.TaskDefinitionId=x.TaskDefinitionId; e.WorkDate=x.WorkDate; e.TemperatureC=x.TemperatureC; e.HumidityPercent=x.HumidityPercent; e.RecordedAtUtc=x.RecordedAtUtc; e.RecordedAtUtcOffsetMinutes=x.RecordedAtUtcOffsetMinutes; e.CreatedAtUtc=x.CreatedAtUtc; e.UpdatedAtUtc=x.UpdatedAtUtc; }
    private static BootstrapTemperatureHumidityReading ToBootstrap(TemperatureHumidityReading e) => new(e.Id,e.TaskDefinitionId,e.WorkDate,e.TemperatureC,e.HumidityPercent,e.RecordedAtUtc,0,e.CreatedAtUtc,e.UpdatedAtUtc,e.RecordedAtUtcOffsetMinutes);
    /// <summary>
    /// Snapshots are only inserted, never updated, so no Copy exists for them.
    /// </summary>
    private static TaskHistorySnapshot ToEntity(BootstrapTaskHistorySnapshot x) => new() { Id=x.Id,TaskDefinitionId=x.TaskDefinitionId,AssignedEmployeeId=x.AssignedEmployeeId,AssignedEmployeeNameSnapshot=x.AssignedEmployeeNameSnapshot,CompletedByEmployeeId=x.CompletedByEmployeeId,CompletedByEmployeeNameSnapshot=x.CompletedByEmployeeNameSnapshot,WorkDate=x.WorkDate,Name=x.Name,Description=x.Description,DisplayOrder=x.DisplayOrder,DayBlock=x.DayBlock,ExecutionType=x.ExecutionType,ScheduleType=x.ScheduleType,ScheduledTime=x.ScheduledTime,ScheduledDayOfWeek=x.ScheduledDayOfWeek,ScheduledDayOfMonth=x.ScheduledDayOfMonth,MonthlyWindowDays=x.MonthlyWindowDays,MetricUnit=x.MetricUnit,NumberAllowsFraction=x.NumberAllowsFraction,NumberMinimum=x.NumberMinimum,NumberMaximum=x.NumberMaximum,AnswerRequired=x.AnswerRequired,TextMaxLength=x.TextMaxLength,OneTimeDate=x.OneTimeDate,CreatedAtUtc=x.CreatedAtUtc,UpdatedAtUtc=x.UpdatedAtUtc };
    /// <summary>
    /// Snapshot records carry no revision, so this projection is hashed directly against the
    /// incoming snapshot.
    /// </summary>
    private static BootstrapTaskHistorySnapshot ToBootstrap(TaskHistorySnapshot e) => new(e.Id,e.TaskDefinitionId,e.AssignedEmployeeId,e.AssignedEmployeeNameSnapshot,e.CompletedByEmployeeId,e.CompletedByEmployeeNameSnapshot,e.WorkDate,e.Name,e.Description,e.DisplayOrder,e.DayBlock,e.ExecutionType,e.ScheduleType,e.ScheduledTime,e.ScheduledDayOfWeek,e.ScheduledDayOfMonth,e.OneTimeDate,e.CreatedAtUtc,e.UpdatedAtUtc,e.MonthlyWindowDays,e.MetricUnit,e.NumberAllowsFraction,e.NumberMinimum,e.NumberMaximum,e.AnswerRequired,e.TextMaxLength);
}
