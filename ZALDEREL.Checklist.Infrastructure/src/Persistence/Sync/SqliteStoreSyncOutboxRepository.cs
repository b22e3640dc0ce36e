/*
 * Keeps a per-device, per-location outbox of local mutations in SQLite and drives it through the
 * push cycle. Reads return pending rows oldest first, keeping only one operation per entity and
 * mutation kind, and holding back definition upserts whose task creation is still pending. After a
 * push, ApplyResultsAsync records each outcome in one transaction. Successes delete the row, write
 * a server sync record with the returned revision and a content hash, and rebase later pending
 * rows onto that revision. Conflicts and rejections change the row's status instead. Every
 * database call opens a fresh context from the injected database.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Diagnostics;
using ZALDEREL.Checklist.Contracts.Sync;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Enums;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ZALDEREL.Checklist.Infrastructure.Persistence.Sync;
public sealed class SqliteStoreSyncOutboxRepository(SqliteChecklistDatabase database):IStoreSyncOutboxRepository,IStoreSyncDiagnosticSource{
 /// <summary>
 /// Passing an empty exclusion list gives exactly the filtered, de-duplicated batch.
 /// </summary>
 public Task<IReadOnlyList<StoreSyncOutboxItem>> GetPendingAsync(Guid storeDeviceId,Guid storeLocationId,int limit,CancellationToken cancellationToken=default)=>GetPendingExcludingAsync(storeDeviceId,storeLocationId,limit,Array.Empty<Guid>(),cancellationToken);
 public async Task<IReadOnlyList<StoreSyncOutboxItem>> GetPendingExcludingAsync(Guid storeDeviceId,Guid storeLocationId,int limit,IReadOnlyCollection<Guid> excludedOperationIds,CancellationToken cancellationToken=default){
  await using var db=database.CreateContext();
  // All pending rows are loaded and then grouped in memory. Because of the
  // CreatedAtUtc-then-OperationId ordering, First() keeps the oldest operation for each
  // (MutationType, EntityId) pair. For example, two SetTaskCompletion rows for one execution,
  // created at 10:00 and 10:05, yield only the 10:00 row; the later one waits until the first is
  // applied and rebased.
  var candidates=(await db.StoreSyncOutbox.AsNoTracking()
    .Where(x=>x.StoreDeviceId==storeDeviceId&&x.StoreLocationId==storeLocationId&&x.Status==StoreSyncOutboxStatus.Pending)
    .OrderBy(x=>x.CreatedAtUtc).ThenBy(x=>x.OperationId).ToListAsync(cancellationToken)).GroupBy(x=>new { x.MutationType,x.EntityId }).Select(group=>group.First()).ToArray();
  // Collects the ids of tasks whose creation has not yet been pushed.
  var pendingInternalTaskIds=candidates.Where(item=>item.MutationType==StoreSyncMutationType.CreateInternalTask).Select(item=>item.EntityId).ToHashSet();
  // An UpsertTaskDefinition for a task still awaiting its CreateInternalTask is withheld, since it
  // needs the revision the create returns. Exclusion happens after de-duplication, so excluding an
  // oldest operation does not promote the next one for the same entity. The limit is clamped: 0
  // becomes 1 and 200 becomes 50.
  return candidates
    .Where(item=>item.MutationType!=StoreSyncMutationType.UpsertTaskDefinition||!pendingInternalTaskIds.Contains(item.EntityId))
    .Where(item=>!excludedOperationIds.Contains(item.OperationId)).Take(Math.Clamp(limit,1,50)).Select(Map).ToArray();
 }
 /// <summary>
 /// All results are applied inside one transaction and saved once at the end. Every matched row
 /// gets its attempt count, attempt time and error code updated, whatever the outcome.
 /// </summary>
 public async Task ApplyResultsAsync(Guid storeDeviceId,Guid storeLocationId,IReadOnlyList<StoreSyncPushItemResultDto> results,DateTime attemptedAtUtc,CancellationToken cancellationToken=default){
  await using var db=database.CreateContext();
  await using var transaction=await db.Database.BeginTransactionAsync(cancellationToken);
  foreach(var result in results){
   // Matching also requires this device and location, so results naming another store's operation
   // are ignored. SingleOrDefaultAsync throws if more than one row matches.
   var item=await db.StoreSyncOutbox.SingleOrDefaultAsync(x=>x.OperationId==result.OperationId&&x.StoreDeviceId==storeDeviceId&&x.StoreLocationId==storeLocationId,cancellationToken);
   if(item is null) continue;
   item.AttemptCount++;item.LastAttemptAtUtc=attemptedAtUtc;item.LastErrorCode=result.ErrorCode;
   // Sync metadata and rebasing both read the applied row's payload and operation id, so they run
   // before the row is removed.
   if(result.Status is StoreSyncItemResultStatus.Applied or StoreSyncItemResultStatus.AlreadyApplied){await UpdateSyncMetadataAsync(db,item,result,attemptedAtUtc,cancellationToken);await RebaseFollowingAsync(db,item,result,cancellationToken);db.StoreSyncOutbox.Remove(item);continue;}
   if(result.Status==StoreSyncItemResultStatus.Conflict){
    // A climate save refused with this error code is treated as not having happened. Its local
    // reading and execution are rolled back and the outbox row is dropped, so it is not parked as
    // a conflict.
    if(item.MutationType==StoreSyncMutationType.SaveTemperatureHumidity&&result.ErrorCode=="ClimatePeriodAlreadyRecorded"){
     await RollBackRejectedClimateAsync(db,item,cancellationToken);
     db.StoreSyncOutbox.Remove(item);continue;}
    // Conflict rows stay in the outbox but are no longer Pending, so GetPendingExcludingAsync
    // stops offering them.
    item.Status=StoreSyncOutboxStatus.Conflict;continue;
   }
   // Any other status leaves the row Pending with only its attempt bookkeeping changed, so it is
   // offered again on the next read.
   if(result.Status==StoreSyncItemResultStatus.Rejected) item.Status=StoreSyncOutboxStatus.PermanentFailure;
  }
  // Sync records added earlier in the loop are still unsaved here. SetSyncAsync therefore checks
  // the tracked Local set before querying.
  await db.SaveChangesAsync(cancellationToken);
  await transaction.CommitAsync(cancellationToken);
 }
 /// <summary>
 /// The reading and its task execution are deleted unless a server sync record already exists for
 /// them at this location. Such a record is kept as evidence that a server version exists. A null
 /// payload throws, and the transaction is then disposed without being committed.
 /// </summary>
 private static async Task RollBackRejectedClimateAsync(ChecklistDbContext db,StoreSyncOutboxEntity item,CancellationToken cancellationToken){
  var payload=JsonSerializer.Deserialize<TemperatureHumidityMutationDto>(item.Payload)??throw new JsonException();
  var replacedByAnotherAttempt=await db.ServerSyncRecords.AnyAsync(record=>record.EntityType==ServerSyncEntityType.TemperatureHumidityReading&&record.EntityId==payload.ReadingId&&record.StoreLocationId==item.StoreLocationId,cancellationToken);
  if(!replacedByAnotherAttempt&&await db.TemperatureHumidityReadings.SingleOrDefaultAsync(candidate=>candidate.Id==payload.ReadingId,cancellationToken) is { } reading) db.TemperatureHumidityReadings.Remove(reading);
  var completionReplaced=await db.ServerSyncRecords.AnyAsync(record=>record.EntityType==ServerSyncEntityType.TaskExecution&&record.EntityId==payload.TaskExecutionId&&record.StoreLocationId==item.StoreLocationId,cancellationToken);
  if(!completionReplaced&&await db.TaskExecutions.SingleOrDefaultAsync(candidate=>candidate.Id==payload.TaskExecutionId,cancellationToken) is { } execution) db.TaskExecutions.Remove(execution);
 }
 /// <summary>
 /// Only rows that are still Pending are touched, and their status never changes. An empty id list
 /// returns before any context is opened.
 /// </summary>
 public async Task MarkAttemptDeferredAsync(Guid storeDeviceId,Guid storeLocationId,IReadOnlyCollection<Guid> operationIds,DateTime attemptedAtUtc,string errorCode,CancellationToken cancellationToken=default){
  if(operationIds.Count==0) return;
  await using var db=database.CreateContext();
  var items=await db.StoreSyncOutbox.Where(x=>x.StoreDeviceId==storeDeviceId&&x.StoreLocationId==storeLocationId&&x.Status==StoreSyncOutboxStatus.Pending&&operationIds.Contains(x.OperationId)).ToListAsync(cancellationToken);
  foreach(var item in items){item.AttemptCount++;item.LastAttemptAtUtc=attemptedAtUtc;item.LastErrorCode=errorCode;}
  await db.SaveChangesAsync(cancellationToken);
 }
 /// <summary>
 /// Statuses with no rows are missing from the dictionary and default to 0. The final flag is
 /// always false.
 /// </summary>
 public async Task<StoreSyncOutboxSummary> GetSummaryAsync(Guid storeDeviceId,Guid storeLocationId,CancellationToken cancellationToken=default){
  await using var db=database.CreateContext();
  var counts=await db.StoreSyncOutbox.AsNoTracking().Where(x=>x.StoreDeviceId==storeDeviceId&&x.StoreLocationId==storeLocationId).GroupBy(x=>x.Status).Select(group=>new { Status=group.Key,Count=group.Count() }).ToDictionaryAsync(x=>x.Status,x=>x.Count,cancellationToken);
  return new(counts.GetValueOrDefault(StoreSyncOutboxStatus.Pending),counts.GetValueOrDefault(StoreSyncOutboxStatus.Conflict),counts.GetValueOrDefault(StoreSyncOutboxStatus.PermanentFailure),false);
 }
 public async Task<(int Count,DateTimeOffset? OldestCreatedAtUtc)> ReadPendingAsync(Guid storeDeviceId,Guid storeLocationId,CancellationToken cancellationToken){
  await using var db=database.CreateContext();
  var rows=db.StoreSyncOutbox.AsNoTracking().Where(x=>x.StoreDeviceId==storeDeviceId&&x.StoreLocationId==storeLocationId&&x.Status==StoreSyncOutboxStatus.Pending);
  var count=await rows.CountAsync(cancellationToken);
  // Casting to DateTime? makes MinAsync return null on an empty set instead of throwing. The
  // stored value is then marked UTC before it is wrapped.
  var oldest=await rows.MinAsync(x=>(DateTime?)x.CreatedAtUtc,cancellationToken);
  return(count,oldest is null?null:new DateTimeOffset(DateTime.SpecifyKind(oldest.Value,DateTimeKind.Utc)));
 }
 /// <summary>
 /// Rebuilds, from the pushed payload, the bootstrap model for the affected entity and stores its
 /// hash with the returned revision. Fields the payload lacks are filled with fixed values, such as
 /// revision 0. Any mutation type not matched above falls to the final branch and is read as a
 /// climate payload.
 /// </summary>
 private static async Task UpdateSyncMetadataAsync(ChecklistDbContext db,StoreSyncOutboxEntity item,StoreSyncPushItemResultDto result,DateTime now,CancellationToken cancellationToken){
  if(item.MutationType==StoreSyncMutationType.SetTaskCompletion){
   var payload=JsonSerializer.Deserialize<TaskCompletionMutationDto>(item.Payload)!;await SetSyncAsync(db,ServerSyncEntityType.TaskExecution,payload.TaskExecutionId,item.StoreLocationId,result.EntityRevision,Hash(new Application.Models.BootstrapTaskExecution(payload.TaskExecutionId,payload.TaskDefinitionId,null,payload.WorkDate,payload.Completed,payload.CompletedAtUtc,0,payload.CreatedAtUtc,payload.UpdatedAtUtc,payload.CompletedAtUtcOffsetMinutes)),now,cancellationToken);
  }
  else if(item.MutationType==StoreSyncMutationType.SaveMetricAnswer){
   var payload=JsonSerializer.Deserialize<MetricAnswerMutationDto>(item.Payload)!;await SetSyncAsync(db,ServerSyncEntityType.TaskExecution,payload.TaskExecutionId,item.StoreLocationId,result.EntityRevision,Hash(new Application.Models.BootstrapTaskExecution(payload.TaskExecutionId,payload.TaskDefinitionId,null,payload.WorkDate,true,payload.CompletedAtUtc,0,payload.CreatedAtUtc,payload.UpdatedAtUtc,payload.CompletedAtUtcOffsetMinutes,payload.NumberAnswer,payload.TextAnswer)),now,cancellationToken);
  }
  else if(item.MutationType==StoreSyncMutationType.CreateInternalTask){
   // An internal task is hashed as an active, checkbox, one-time scheduled definition dated on its
   // WorkDate.
   var payload=JsonSerializer.Deserialize<CreateInternalTaskMutationDto>(item.Payload)!;await SetSyncAsync(db,ServerSyncEntityType.TaskDefinition,payload.Id,item.StoreLocationId,result.EntityRevision,Hash(new Application.Models.BootstrapTaskDefinition(payload.Id,null,payload.Name,payload.Description,true,payload.DisplayOrder,TaskDayBlock.Scheduled,TaskExecutionType.Checkbox,TaskScheduleType.OneTime,payload.ScheduledTime,null,null,payload.WorkDate,false,null,0,payload.CreatedAtUtc,payload.UpdatedAtUtc,1,null,true,null,null,true,2000)),now,cancellationToken);
  }
  else if(item.MutationType==StoreSyncMutationType.UpsertTaskDefinition){
   var payload=JsonSerializer.Deserialize<TaskDefinitionMutationDto>(item.Payload)!;await SetSyncAsync(db,ServerSyncEntityType.TaskDefinition,payload.Id,item.StoreLocationId,result.EntityRevision,Hash(new Application.Models.BootstrapTaskDefinition(payload.Id,payload.AssignedEmployeeId,payload.Name,payload.Description,payload.IsActive,payload.DisplayOrder,(TaskDayBlock)payload.DayBlock,(TaskExecutionType)payload.ExecutionType,(TaskScheduleType)payload.ScheduleType,payload.ScheduledTime,payload.ScheduledDayOfWeek is { } on?(DayOfWeek)on:null,payload.ScheduledDayOfMonth,payload.OneTimeDate,payload.IsDeleted,payload.ArchivedAtUtc,0,payload.CreatedAtUtc,payload.UpdatedAtUtc,payload.MonthlyWindowDays,payload.MetricUnit,payload.NumberAllowsFraction,payload.NumberMinimum,payload.NumberMaximum,payload.AnswerRequired,payload.TextMaxLength)),now,cancellationToken);
  }
  else if(item.MutationType==StoreSyncMutationType.UpsertDailyRule){
   var payload=JsonSerializer.Deserialize<DailyRuleMutationDto>(item.Payload)!;await SetSyncAsync(db,ServerSyncEntityType.DailyRule,payload.Id,item.StoreLocationId,result.EntityRevision,Hash(new Application.Models.BootstrapDailyRule(payload.Id,payload.DisplayOrder,payload.Title,payload.Body,payload.IsActive,payload.IsDeleted,payload.ArchivedAtUtc,0,payload.CreatedAtUtc,payload.UpdatedAtUtc)),now,cancellationToken);
  }
  else if(item.MutationType==StoreSyncMutationType.UpsertStoreSettings){
   var payload=JsonSerializer.Deserialize<StoreSettingsMutationDto>(item.Payload)!;await SetSyncAsync(db,ServerSyncEntityType.StoreSettings,payload.StoreLocationId,item.StoreLocationId,result.EntityRevision,Hash(new Application.Models.BootstrapStoreSettings(payload.StoreLocationId,payload.AutostartEnabled,payload.TrayEnabled,payload.ForbidPreviousDayCompletion,payload.DailyTasksModuleEnabled,payload.ClimateModuleEnabled,payload.InternalTasksModuleEnabled,0,payload.CreatedAtUtc,payload.UpdatedAtUtc)),now,cancellationToken);
  }
  else{
   // A climate save updates two records: the reading with EntityRevision and its task execution
   // with RelatedEntityRevision.
   var payload=JsonSerializer.Deserialize<TemperatureHumidityMutationDto>(item.Payload)!;await SetSyncAsync(db,ServerSyncEntityType.TemperatureHumidityReading,payload.ReadingId,item.StoreLocationId,result.EntityRevision,ReadingHash(payload),now,cancellationToken);
   await SetSyncAsync(db,ServerSyncEntityType.TaskExecution,payload.TaskExecutionId,item.StoreLocationId,result.RelatedEntityRevision,Hash(new Application.Models.BootstrapTaskExecution(payload.TaskExecutionId,payload.TaskDefinitionId,null,payload.WorkDate,true,payload.CompletedAtUtc,0,payload.ExecutionCreatedAtUtc,payload.ExecutionUpdatedAtUtc,payload.CompletedAtUtcOffsetMinutes)),now,cancellationToken);
  }
 }
 /// <summary>
 /// Makes later pending operations build on the revision the server just returned, so they are not
 /// sent against a stale base.
 /// </summary>
 private static async Task RebaseFollowingAsync(ChecklistDbContext db,StoreSyncOutboxEntity applied,StoreSyncPushItemResultDto result,CancellationToken cancellationToken){
  if(applied.MutationType==StoreSyncMutationType.CreateInternalTask){
   // After a task creation is applied, pending upserts of that same task take the new revision as
   // their base.
   foreach(var pending in await db.StoreSyncOutbox.Where(x=>x.OperationId!=applied.OperationId&&x.StoreDeviceId==applied.StoreDeviceId&&x.StoreLocationId==applied.StoreLocationId&&x.EntityId==applied.EntityId&&x.MutationType==StoreSyncMutationType.UpsertTaskDefinition&&x.Status==StoreSyncOutboxStatus.Pending).ToListAsync(cancellationToken))
    pending.BaseServerRevision=result.EntityRevision;
   return;
  }
  // Starts from all other pending rows of the same mutation type. Rows of other types are never
  // rebased here, apart from the creation case above.
  var following=await db.StoreSyncOutbox.Where(x=>x.OperationId!=applied.OperationId&&x.StoreDeviceId==applied.StoreDeviceId&&x.StoreLocationId==applied.StoreLocationId&&x.MutationType==applied.MutationType&&x.Status==StoreSyncOutboxStatus.Pending).ToListAsync(cancellationToken);
  // Non-climate rows are narrowed to the same entity. Climate rows stay unfiltered because they
  // are matched by task execution below.
  if(applied.MutationType!=StoreSyncMutationType.SaveTemperatureHumidity)following=following.Where(x=>x.EntityId==applied.EntityId).ToList();
  var reading=applied.MutationType==StoreSyncMutationType.SaveTemperatureHumidity?JsonSerializer.Deserialize<TemperatureHumidityMutationDto>(applied.Payload):null;
  foreach(var pending in following)
   if(pending.MutationType==StoreSyncMutationType.SaveTemperatureHumidity){
    // A climate row only gets BaseExecutionRevision rewritten inside its payload, and only when it
    // shares the applied reading's TaskExecutionId. Its BaseServerRevision is left unchanged.
    var payload=JsonSerializer.Deserialize<TemperatureHumidityMutationDto>(pending.Payload)!;if(payload.TaskExecutionId==reading?.TaskExecutionId)pending.Payload=JsonSerializer.Serialize(payload with {BaseExecutionRevision=result.RelatedEntityRevision});
   }else pending.BaseServerRevision=result.EntityRevision;
 }
 private static async Task SetSyncAsync(ChecklistDbContext db,ServerSyncEntityType type,Guid entityId,Guid locationId,long? revision,string hash,DateTime now,CancellationToken cancellationToken){
  // The tracked Local set is checked first, so two results for the same entity in one batch update
  // one record rather than adding a duplicate.
  var record=db.ServerSyncRecords.Local.SingleOrDefault(x=>x.EntityType==type&&x.EntityId==entityId&&x.StoreLocationId==locationId)??await db.ServerSyncRecords.SingleOrDefaultAsync(x=>x.EntityType==type&&x.EntityId==entityId&&x.StoreLocationId==locationId,cancellationToken);
  if(record is null){
   // A new record needs the location's organization. SingleAsync throws if the location row does
   // not exist.
   var organization=await db.StoreLocations.Where(x=>x.Id==locationId).Select(x=>x.OrganizationId).SingleAsync(cancellationToken);
   record=new() { EntityType=type,EntityId=entityId,StoreLocationId=locationId,OrganizationId=organization }; db.ServerSyncRecords.Add(record);
  }
  record.ServerRevision=revision;record.ContentHash=hash;record.LastSyncedAtUtc=now;
 }
 private static StoreSyncOutboxItem Map(StoreSyncOutboxEntity x)=>new(x.OperationId,x.StoreDeviceId,x.StoreLocationId,x.EntityId,x.MutationType,x.Payload,x.BaseServerRevision,x.CreatedAtUtc,x.AttemptCount,x.LastAttemptAtUtc,x.Status,x.LastErrorCode);
 /// <summary>
 /// The hash is the uppercase hex SHA-256 of the UTF-8 JSON produced with HashOptions.
 /// </summary>
 private static string Hash<T>(T value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(MetricCompatibleJson.Serialize(value,HashOptions))));
 private static JsonSerializerOptions CreateHashOptions()=>new(){Converters={new DateTimeTicksConverter()}};
 private static readonly JsonSerializerOptions HashOptions=CreateHashOptions();
 /// <summary>
 /// Builds an invariant-culture, pipe-joined string and hashes it. GUIDs use the 32-digit N format
 /// and the date uses yyyyMMdd. Values are rounded to two decimals, so 21.456 becomes 21.46, and
 /// changes smaller than that do not alter the hash.
 /// </summary>
 private static string ReadingHash(TemperatureHumidityMutationDto x)=>Hash(FormattableString.Invariant($"{x.ReadingId:N}|{x.TaskDefinitionId:N}|{x.WorkDate:yyyyMMdd}|{x.TemperatureC:F2}|{x.HumidityPercent:F2}|{x.RecordedAtUtc.Ticks}|{x.RecordedAtUtcOffsetMinutes}|{x.ReadingCreatedAtUtc.Ticks}|{x.ReadingUpdatedAtUtc.Ticks}"));
 /// <summary>
 /// Writes a DateTime as its raw tick count. Kind is therefore ignored, and two values with equal
 /// ticks but different Kind hash the same.
 /// </summary>
 private sealed class DateTimeTicksConverter:JsonConverter<DateTime>{
  /// <summary>
  /// Reading rebuilds the DateTime from ticks with Kind left Unspecified.
  /// </summary>
  public override DateTime Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options)=>new(reader.GetInt64());
  public override void Write(Utf8JsonWriter writer,DateTime value,JsonSerializerOptions options)=>writer.WriteNumberValue(value.Ticks);
 }
}
