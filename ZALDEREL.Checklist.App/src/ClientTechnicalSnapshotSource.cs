/*
 * Builds a point-in-time technical health snapshot of the client from the online session, the
 * store connectivity coordinator, a local pending-sync read, the diagnostic queue and the update
 * telemetry. BuildAsync combines these sources into one ClientTechnicalSnapshot.
 * MarkApiContactSucceeded records the latest successful API contact under a lock, and BuildAsync
 * reads it under the same lock. MarkSnapshotDelivered acknowledges queued diagnostics up to a
 * given time once a snapshot has been delivered.
 */
using ZALDEREL.Checklist.Application.Abstractions; using ZALDEREL.Checklist.Application.Diagnostics; using ZALDEREL.Checklist.Application.Models; using ZALDEREL.Checklist.Application.Services; using ZALDEREL.Checklist.Contracts.Telemetry; namespace ZALDEREL.Checklist.App.Services;
/// <summary>
/// The gate guards only lastApiContact, which stays null until the first successful contact is
/// marked.
/// </summary>
public sealed class ClientTechnicalSnapshotSource(IOnlineSessionContext sessions,IStoreDeviceConnectivityCoordinator connectivity,IStoreSyncDiagnosticSource sync,ITechnicalDiagnosticQueue diagnostics,IUpdateTelemetryState update,TimeProvider clock):IClientTechnicalSnapshotSource{IOnlineSessionContext sessionContext=sessions;IStoreDeviceConnectivityCoordinator connectivityCoordinator=connectivity;IStoreSyncDiagnosticSource syncSource=sync;ITechnicalDiagnosticQueue diagnosticQueue=diagnostics;IUpdateTelemetryState updateState=update;TimeProvider timeProvider=clock;readonly object gate=new();DateTimeOffset? lastApiContact;
/// <summary>
/// The pending count starts from the coordinator's count, clamped at zero. The local outbox is read
/// only when the session has both a store device id and a selected location. The larger of the two
/// counts is kept, so a coordinator count of 2 and an outbox count of 5 give 5. Cancellation by the
/// caller is rethrown. Any other failure records a warning diagnostic and keeps the coordinator's
/// count with no oldest time.
/// </summary>
public async Task<ClientTechnicalSnapshot> BuildAsync(CancellationToken cancellationToken){DateTimeOffset now=timeProvider.GetUtcNow();StoreConnectivitySnapshot state=connectivityCoordinator.Current; OnlineSession? session=sessionContext.Session; int pending=Math.Max(0,state.PendingCount);DateTimeOffset? oldest=null; if(session?.StoreDeviceId is Guid dev && session.SelectedStoreLocationId is Guid loc)try{var pair=await syncSource.ReadPendingAsync(dev,loc,cancellationToken).ConfigureAwait(false);pending=Math.Max(pending,pair.Count);oldest=pair.OldestCreatedAtUtc;}catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){throw;}catch{diagnosticQueue.Record(new TechnicalDiagnosticEvent("DB_LOCAL_ERROR","sync","read-outbox",now,"warning",true,null));}
// Only a store-device principal gets a binding state. Every other principal, or no session at all,
// reports NotApplicable.
DateTimeOffset? apiContact; lock(gate)apiContact=lastApiContact; string bindingState=session?.PrincipalType==RuntimePrincipalType.StoreDevice?(state.BindingInvalid?"Unknown":"Bound"):"NotApplicable";
// The age of the oldest pending item is in whole seconds and clamped to zero when that item is
// stamped after now. An item created 90.7 s ago reports 90. Compatibility is "Unknown" when there
// is no session.
return new ClientTechnicalSnapshot(now,ApplicationVersionInfo.PublicReleaseVersion,ApplicationVersionInfo.BuildRevision,"Running",bindingState,state.LastSuccessfulBootstrapAtUtc,apiContact,state.LastSuccessfulSyncAtUtc,pending,oldest is null?null:Math.Max(0,(long)(now-oldest.Value).TotalSeconds),Sync(state),"1",session is null?"Unknown":"Compatible",updateState.Current,diagnosticQueue.Summarize(now));}
/// <summary>
/// The recorded contact time only moves forward, so a timestamp earlier than the stored one is
/// ignored.
/// </summary>
public void MarkApiContactSucceeded(DateTimeOffset atUtc){lock(gate)if(lastApiContact is null||atUtc>lastApiContact)lastApiContact=atUtc;}public void MarkSnapshotDelivered(DateTimeOffset throughUtc)=>diagnosticQueue.Acknowledge(throughUtc);
/// <summary>
/// A sync problem that needs an access refresh is reported as AuthRequired rather than SyncFailed.
/// </summary>
static string Sync(StoreConnectivitySnapshot state)=>state.Status switch{StoreConnectivityStatus.Starting=>"Connecting",StoreConnectivityStatus.Online=>"SyncSucceeded",StoreConnectivityStatus.Offline=>"Offline",StoreConnectivityStatus.Syncing=>"Syncing",StoreConnectivityStatus.PendingChanges=>"SyncPending",StoreConnectivityStatus.SyncProblem=>state.AccessRefreshRequired?"AuthRequired":"SyncFailed",StoreConnectivityStatus.Restricted=>"EntitlementBlocked",_=>"Unknown"};
}
