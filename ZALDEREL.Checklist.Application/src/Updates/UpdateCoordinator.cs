/*
 * Checks for, defers and installs signed updates, keeping the highest accepted revision, release
 * id, hash, deferral time and last outcome in a shared state store. Evaluate verifies an envelope
 * and compares versions, and every other method goes through it first. CheckAsync fetches an
 * envelope under a time limit, rejects replays, honours any deferral and then records the offer.
 * InstallAsync lets one install run at a time, downloads into a staging directory, checks size,
 * hash and signature, evaluates the envelope again, runs the installer, records the outcome and
 * always cleans up.
 */
using ZALDEREL.Checklist.Application.Models;
using System.Security.Cryptography;

namespace ZALDEREL.Checklist.Application.Updates;

public sealed class UpdateCoordinator
{
    public static readonly TimeSpan CheckTimeout=TimeSpan.FromSeconds(8);
    public static readonly TimeSpan DeferDuration=TimeSpan.FromHours(24);
    public const long MaximumInstallerBytes=512L*1024*1024;
    /// <summary>
    /// Single permit, taken with a zero timeout in InstallAsync, so a second concurrent install
    /// returns Busy instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim operationGate=new(1,1);
    private readonly SignedManifestVerifier verifier;
    private UpdateReleaseGate gate;private Version installedVersion;private int installedRevision;private IUpdateManifestSource source;private IUpdateStateStore state;private IUpdateDownload download;private IUpdateSignatureVerifier signature;private IUpdateInstaller installer;private IUpdateInstallReadiness readiness;private IUpdateStaging staging;private TimeProvider clock;
    public UpdateCoordinator(UpdateReleaseGate gate,Version installedVersion,int installedRevision,IUpdateManifestSource source,IUpdateStateStore state,IUpdateDownload download,IUpdateSignatureVerifier signature,IUpdateInstaller installer,IUpdateInstallReadiness readiness,IUpdateStaging staging,TimeProvider clock){this.gate=gate;this.installedVersion=installedVersion;this.installedRevision=installedRevision;this.source=source;this.state=state;this.download=download;this.signature=signature;this.installer=installer;this.readiness=readiness;this.staging=staging;this.clock=clock;verifier=new(this.gate,this.clock);}
    /// <summary>
    /// Any exception from verification or version parsing becomes InvalidManifest, so callers only
    /// see a status.
    /// </summary>
    public UpdateDecision Evaluate(byte[] envelope)
    {
        if(!gate.CanCheck)return new(UpdateStatus.Disabled);
        try{
            var update=verifier.Verify(envelope);var manifest=update.Manifest;var offeredVersion=SignedManifestVerifier.NormalizeVersion(Version.Parse(manifest.PublicVersion));var current=SignedManifestVerifier.NormalizeVersion(installedVersion);
            // An installed version below the manifest's minimum is reported as an invalid
            // manifest, not as no update.
            if(current<SignedManifestVerifier.NormalizeVersion(Version.Parse(manifest.MinimumSupportedVersion)))return new(UpdateStatus.InvalidManifest);
            // The version must not go back and the revision must go up. For example, with
            // installed revision 41, an offer of revision 41 is NoUpdate even if its version is
            // higher.
            if(offeredVersion<current||manifest.BuildRevision<=installedRevision)return new(UpdateStatus.NoUpdate);
            return new(UpdateStatus.Available,update);
        }catch{return new(UpdateStatus.InvalidManifest);}
    }
    public async Task<UpdateDecision> CheckAsync(CancellationToken cancellationToken=default)
    {
        if(!gate.CanCheck)return new(UpdateStatus.Disabled);
        // Linked so that either the caller's token or the 8-second limit cancels. WaitAsync stops
        // the wait even if the source ignores the token.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);timeout.CancelAfter(CheckTimeout);
        try{
            var envelope=await source.GetAsync(timeout.Token).WaitAsync(timeout.Token);if(envelope is null)return new(UpdateStatus.NoUpdate);
            // A null Update means the status is not Available, so it is returned unchanged.
            UpdateDecision decision=Evaluate(envelope);if(decision.Update is null)return decision;
            UpdateState current=await state.ReadAsync(timeout.Token);
            if(IsReplay(decision.Update,current))return new(UpdateStatus.ReplayRejected);
            // A deferral only suppresses the same revision. A newer revision is offered even while
            // an older one is deferred.
            if(current.HighestRevision==decision.Update.Manifest.BuildRevision&&current.DeferredUntil is {}until&&until>clock.GetUtcNow())return new(UpdateStatus.Deferred,decision.Update);
            // NewState has no deferral time, so this also overwrites an expired deferral.
            await state.SaveAsync(NewState(decision.Update),timeout.Token);return decision;
        }
        catch(OperationCanceledException)when(cancellationToken.IsCancellationRequested){throw;}catch{return new(UpdateStatus.CheckUnavailable);}
    }
    /// <summary>
    /// The stored bytes are verified again, so only an update that still evaluates as available is
    /// deferred for 24 hours. Otherwise nothing is saved.
    /// </summary>
    public async Task DeferAsync(AuthenticatedUpdate update,CancellationToken ct=default)
    {
        var decision=Evaluate(update.EnvelopeBytes);
        if(decision.Update is not null)
            await state.SaveAsync(NewState(decision.Update,clock.GetUtcNow().Add(DeferDuration)),ct);
    }
    public async Task<UpdateStatus> InstallAsync(AuthenticatedUpdate update,CancellationToken ct=default)
    {
        if(!gate.CanInstall)return UpdateStatus.Disabled;
        UpdateDecision decision=Evaluate(update.EnvelopeBytes);
        if(decision.Update is null)return decision.Status;
        if(!await operationGate.WaitAsync(0,ct))return UpdateStatus.Busy;
        string? directory=null;
        try
        {
            var recorded=await state.ReadAsync(ct);
            if(IsReplay(decision.Update,recorded))return UpdateStatus.ReplayRejected;
            if(!await readiness.CanInstallAsync(ct))return UpdateStatus.PendingWork;
            var length=decision.Update.Manifest.FileSize;
            try
            {
                // The staging request is three times the file size plus 100 MiB: a 52,428,800-byte
                // file asks for 262,144,000. The checked multiply throws on overflow, and that is
                // reported below as DownloadFailed.
                directory=staging.Create(checked(length*3+100*1024*1024));
                string installerPath=Path.Combine(directory,gate.Identity.InstallerFileName);
                using var acquisition=CancellationTokenSource.CreateLinkedTokenSource(ct);acquisition.CancelAfter(TimeSpan.FromMinutes(10));
                // CreateNew fails if the installer file already exists in the staging directory.
                await using(var temporary=new FileStream(installerPath,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {
                    using(var bounded=new BoundedUpdateStream(temporary,length,acquisition.Token))
                    {
                        await download.WriteAsync(decision.Update.Manifest.DownloadUrl,bounded,length,acquisition.Token).WaitAsync(acquisition.Token);
                        await temporary.FlushAsync(acquisition.Token);
                    }
                }
                // The file is reopened after the writer is disposed, so the length and SHA-256
                // checks read what reached disk. The hex comparison ignores case.
                await using var downloaded=new FileStream(installerPath,FileMode.Open,FileAccess.Read,FileShare.Read);
                if(downloaded.Length!=length||!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(downloaded,ct)),decision.Update.Manifest.SHA256,StringComparison.OrdinalIgnoreCase))return UpdateStatus.IntegrityFailed;

                UpdateSignatureProof proof;
                try{proof=await signature.VerifyAsync(installerPath,ct);}
                catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}
                catch{return UpdateStatus.SignatureFailed;}
                if(!proof.Matches(decision.Update.Manifest,gate))return UpdateStatus.SignatureFailed;
                // Evaluation and readiness are repeated after the download, so a change that
                // happened during it stops the install before the installer runs.
                if(Evaluate(decision.Update.EnvelopeBytes).Update is null)return UpdateStatus.InvalidManifest;
                if(!await readiness.CanInstallAsync(ct))return UpdateStatus.PendingWork;
                int exitCode;
                try{exitCode=await installer.RunAsync(installerPath,decision.Update,ct);}
                catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}
                catch{return UpdateStatus.InstallerFailed;}
                // Exit code 0 means installed, 3010 means handed off, and every other code means
                // failed.
                var status=exitCode switch{0=>UpdateStatus.Installed,3010=>UpdateStatus.InstallHandedOff,_=>UpdateStatus.InstallerFailed};
                // State is recorded only once the installer has returned. Failures before this
                // point leave the stored revision untouched.
                await state.SaveAsync(NewState(decision.Update,outcome:status.ToString()),ct);return status;
            }
            catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}
            catch{return UpdateStatus.DownloadFailed;}
        }
        finally
        {
            // Cleanup errors are swallowed so the semaphore is always released. Staging is removed
            // after success too.
            try{if(directory is not null)staging.Clean(directory);}catch{}
            operationGate.Release();
        }
    }
    /// <summary>
    /// An offer is a replay if it is older than the highest recorded revision, or the same revision
    /// with a different release id or hash. Stored revision 41 with release A rejects revision 41
    /// with release B.
    /// </summary>
    private static bool IsReplay(AuthenticatedUpdate update,UpdateState state)=>
        update.Manifest.BuildRevision<state.HighestRevision||
        (update.Manifest.BuildRevision==state.HighestRevision&&
         (update.Manifest.ReleaseId!=state.ReleaseId||!string.Equals(update.Manifest.SHA256,state.SHA256,StringComparison.OrdinalIgnoreCase)));
    private static UpdateState NewState(AuthenticatedUpdate update,DateTimeOffset? until=null,string outcome="")=>new(update.Manifest.BuildRevision,update.Manifest.ReleaseId,update.Manifest.SHA256,until,outcome);
}
