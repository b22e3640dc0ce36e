/*
 * Keeps one sync record per entity type, entity id and store location. The record holds the last
 * server revision accepted, a SHA-256 hash of the entity's current stored content and the time of
 * acceptance. GetAsync reads the stored revision. AcceptAsync loads the entity, maps it to its
 * bootstrap form and hashes it with tick-based DateTime serialization. It then inserts or updates
 * the record in one save.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Infrastructure.Persistence.Sync;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteServerRevisionProvider : IServerRevisionProvider
{
    /// <summary>
    /// Built once and shared by all hashing; it carries the DateTime converter so timestamps hash
    /// by ticks.
    /// </summary>
    private static readonly JsonSerializerOptions HashOptions = CreateHashOptions();
    private SqliteChecklistDatabase _database;
    private TimeProvider _timeProvider;

    public SqliteServerRevisionProvider(SqliteChecklistDatabase database, TimeProvider timeProvider)
    {
        _database = database;
        _timeProvider = timeProvider;
    }

    public async Task<long?> GetAsync(int entityType, Guid entityId, Guid locationId, CancellationToken cancellationToken = default)
    {
        await using ChecklistDbContext db = _database.CreateContext();
        // Null comes back both when no record exists and when a record stores a null revision.
        return await db.ServerSyncRecords.AsNoTracking()
            .Where(x => (int)x.EntityType == entityType && x.EntityId == entityId && x.StoreLocationId == locationId)
            .Select(x => x.ServerRevision)
            .SingleOrDefaultAsync(cancellationToken);
    }

    public async Task AcceptAsync(int entityType, Guid entityId, Guid locationId, long? serverRevision, CancellationToken cancellationToken = default)
    {
        // The int is cast without a range check. A value outside the three handled types reaches
        // the default arm and throws ArgumentOutOfRangeException.
        ServerSyncEntityType type = (ServerSyncEntityType)entityType;
        await using ChecklistDbContext db = _database.CreateContext();
        // The hash is taken from the row as it is stored now, and SingleAsync throws when the
        // entity is missing for this location. Store settings are found by location alone, so
        // entityId plays no part in that lookup.
        string contentHash = type switch
        {
            ServerSyncEntityType.TaskDefinition => Hash(ToBootstrap(await db.TaskDefinitions.AsNoTracking().SingleAsync(x => x.Id == entityId && x.StoreLocationId == locationId, cancellationToken))),
            ServerSyncEntityType.DailyRule => Hash(ToBootstrap(await db.DailyRules.AsNoTracking().SingleAsync(x => x.Id == entityId && x.StoreLocationId == locationId, cancellationToken))),
            ServerSyncEntityType.StoreSettings => Hash(ToBootstrap(await db.StoreSettings.AsNoTracking().SingleAsync(x => x.StoreLocationId == locationId, cancellationToken))),
            _ => throw new ArgumentOutOfRangeException(nameof(entityType))
        };
        ServerSyncRecord? record = await db.ServerSyncRecords.SingleOrDefaultAsync(x => x.EntityType == type && x.EntityId == entityId && x.StoreLocationId == locationId, cancellationToken);
        if (record == null)
        {
            // A new record takes its organization from the location row. IsActive is not checked
            // here, and a missing location makes SingleAsync throw.
            record = new ServerSyncRecord { EntityType = type, EntityId = entityId, StoreLocationId = locationId, OrganizationId = await db.StoreLocations.Where(x => x.Id == locationId).Select(x => x.OrganizationId).SingleAsync(cancellationToken) };
            db.ServerSyncRecords.Add(record);
        }
        // Revision, hash and sync time are set on new and existing records alike, so a later
        // accept overwrites earlier values.
        record.ServerRevision = serverRevision;
        record.ContentHash = contentHash;
        record.LastSyncedAtUtc = _timeProvider.GetUtcNow().UtcDateTime;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The same form and argument order as the bootstrap applier's, so its hashes match the ones
    /// stored here.
    /// </summary>
    private static BootstrapTaskDefinition ToBootstrap(TaskDefinition x) => new(x.Id, x.AssignedEmployeeId, x.Name, x.Description, x.IsActive, x.DisplayOrder, x.DayBlock, x.ExecutionType, x.ScheduleType, x.ScheduledTime, x.ScheduledDayOfWeek, x.ScheduledDayOfMonth, x.OneTimeDate, x.IsDeleted, x.ArchivedAtUtc, 0, x.CreatedAtUtc, x.UpdatedAtUtc, x.MonthlyWindowDays, x.MetricUnit, x.NumberAllowsFraction, x.NumberMinimum, x.NumberMaximum, x.AnswerRequired, x.TextMaxLength);
    private static BootstrapDailyRule ToBootstrap(DailyRule x) => new(x.Id, x.DisplayOrder, x.Title, x.Body, x.IsActive, x.IsDeleted, x.ArchivedAtUtc, 0, x.CreatedAtUtc, x.UpdatedAtUtc);
    private static BootstrapStoreSettings ToBootstrap(StoreSettings x) => new(x.StoreLocationId, x.AutostartEnabled, x.TrayEnabled, x.ForbidPreviousDayCompletion, x.DailyTasksModuleEnabled, x.ClimateModuleEnabled, x.InternalTasksModuleEnabled, 0, x.CreatedAtUtc, x.UpdatedAtUtc);

    private static string Hash<T>(T value)
    {
        string json = MetricCompatibleJson.Serialize(value, HashOptions);
        // Yields 64 uppercase hex characters, the SHA-256 digest of the JSON's UTF-8 bytes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    private static JsonSerializerOptions CreateHashOptions()
    {
        return new JsonSerializerOptions { Converters = { new DateTimeTicksConverter() } };
    }

    private sealed class DateTimeTicksConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => new(reader.GetInt64());
        /// <summary>
        /// A DateTime is written as its tick count, so its Kind and any text formatting leave the
        /// hash unchanged; one second is 10,000,000 ticks. Read rebuilds a DateTime with
        /// unspecified Kind from that count.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) => writer.WriteNumberValue(value.Ticks);
    }
}
