/*
 * Ports for the update flow: manifest bytes, a download written to a stream under a byte limit,
 * signature verification of a file path, an install readiness check, the installer run, staging
 * space, and persisted update state.
 */
namespace ZALDEREL.Checklist.Application.Updates;

public interface IUpdateManifestSource { Task<byte[]> GetAsync(CancellationToken cancellationToken); }
public interface IUpdateDownload { Task WriteAsync(Uri source, Stream destination, long byteLimit, CancellationToken cancellationToken); }
public interface IUpdateSignatureVerifier { Task<UpdateSignatureProof> VerifyAsync(string path, CancellationToken cancellationToken); }
public interface IUpdateInstallReadiness { Task<bool> CanInstallAsync(CancellationToken cancellationToken); }
public interface IUpdateInstaller { Task<int> RunAsync(string verifiedInstallerPath, AuthenticatedUpdate update, CancellationToken cancellationToken); }
/// <summary>
/// Create takes the byte count required and returns a path string; Clean takes a path string back.
/// </summary>
public interface IUpdateStaging { string Create(long requiredBytes); void Clean(string path); }
/// <summary>
/// State is read and saved as a whole UpdateState value.
/// </summary>
public interface IUpdateStateStore { Task<UpdateState> ReadAsync(CancellationToken cancellationToken); Task SaveAsync(UpdateState state, CancellationToken cancellationToken); }
