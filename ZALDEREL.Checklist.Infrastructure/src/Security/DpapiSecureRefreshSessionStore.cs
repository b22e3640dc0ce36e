/*
 * Keeps the online refresh session in one file, protected with DPAPI for the current Windows user
 * and product-specific entropy. ReadAsync decrypts and validates the JSON payload and reports
 * NotFound, Corrupt, or Success with a StoredRefreshSession. SaveAsync checks the session, wraps
 * it in a versioned payload and replaces the file through a temporary copy. DeleteAsync removes
 * the file. Plaintext JSON buffers are zeroed as soon as they have been protected or parsed.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Infrastructure.Persistence;

namespace ZALDEREL.Checklist.Infrastructure.Security;

[SupportedOSPlatform("windows")]
public sealed class DpapiSecureRefreshSessionStore:ISecureRefreshSessionStore
{
    /// <summary>
    /// Written into every saved payload; a file with any other version reads as Corrupt and is not
    /// migrated.
    /// </summary>
    private const int CurrentFormatVersion=1;
    private const string SessionFileName="online-session.dat";

    private sealed record SessionPayload(
        int FormatVersion,
        Guid UserAccountId,
        string RefreshToken,
        DateTimeOffset RefreshTokenExpiresAtUtc,
                Guid?PreferredStoreLocationId);
    /// <summary>
    /// Mixes the product prefix with a fixed purpose suffix, so a file protected for another
    /// product profile fails to unprotect and reads as Corrupt.
    /// </summary>
    private readonly byte[] OptionalEntropy;
    private static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web);

    public DpapiSecureRefreshSessionStore(string? sessionFilePath=null, ProductProfile? product = null)
    {
        OptionalEntropy=Encoding.UTF8.GetBytes((product ?? ProductProfiles.Current).SecureEntropyPrefix + " online session v1");
        var secureDirectory=ApplicationDataPaths.SecureDirectoryPath;
        // Resolved to a full path once, so later changes of the current directory do not move the
        // file.
        SessionFilePath=Path.GetFullPath(sessionFilePath??Path.Combine(secureDirectory,SessionFileName));
    }

    public string SessionFilePath{get;}

    public async Task<SecureSessionReadResult>ReadAsync(CancellationToken cancellationToken=default)
    {
        // NotFound is kept separate from Corrupt so callers can tell "never signed in" apart from a
        // damaged or foreign file.
        if(!File.Exists(SessionFilePath))return new SecureSessionReadResult(SecureSessionReadStatus.NotFound);

        try
        {
            // This call is inside the try, but PlatformNotSupportedException is not in the catch
            // filter, so on other platforms it propagates instead of becoming Corrupt.
            EnsureWindows();
            var protectedBytes=await File.ReadAllBytesAsync(SessionFilePath,cancellationToken);
            var plaintextBytes=ProtectedData.Unprotect(protectedBytes,OptionalEntropy,DataProtectionScope.CurrentUser);

            try
            {
                var payload=JsonSerializer.Deserialize<SessionPayload>(plaintextBytes,JsonOptions);
                // Only the payload's presence, the version, a non-empty account id and a non-blank
                // token are checked; expiry is not, so an already expired token still reads as
                // Success.
                if(payload is null
                   || payload.FormatVersion!=CurrentFormatVersion
                   || payload.UserAccountId==Guid.Empty
                   || string.IsNullOrWhiteSpace(payload.RefreshToken))
                {
                    return new SecureSessionReadResult(SecureSessionReadStatus.Corrupt);
                }

                var session=new StoredRefreshSession(
                    payload.UserAccountId,
                    payload.RefreshToken,
                                        payload.RefreshTokenExpiresAtUtc,
                                        payload.PreferredStoreLocationId);

                return new SecureSessionReadResult(SecureSessionReadStatus.Success,session);
            }
            finally
            {
                // Runs on every exit path, including the Corrupt return above.
                CryptographicOperations.ZeroMemory(plaintextBytes);
            }
        }
        catch(Exception exception) when(exception is CryptographicException or JsonException or IOException or UnauthorizedAccessException)
        {
            // Decryption failures (another user, other entropy, damaged bytes), malformed JSON and
            // file access errors all become Corrupt; cancellation and other exceptions still
            // propagate.
            return new SecureSessionReadResult(SecureSessionReadStatus.Corrupt);
        }
    }

    public async Task SaveAsync(StoredRefreshSession session,CancellationToken cancellationToken=default)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Same account and token rules that ReadAsync applies, so a session accepted here passes
        // those checks when read back.
        if(session.UserAccountId==Guid.Empty||string.IsNullOrWhiteSpace(session.RefreshToken))
            throw new ArgumentException("Сессия не содержит обязательные данные.",nameof(session));
        EnsureWindows();

        var directory=Path.GetDirectoryName(SessionFilePath)
            ?? throw new InvalidOperationException("Не определена папка защищённой сессии.");
        Directory.CreateDirectory(directory);

        var payload=new SessionPayload(
            CurrentFormatVersion,
            session.UserAccountId,
            session.RefreshToken,
                        session.RefreshTokenExpiresAtUtc,
                        session.PreferredStoreLocationId);

        var plaintextBytes=JsonSerializer.SerializeToUtf8Bytes(payload,JsonOptions);
        byte[] protectedBytes;
        try
        {
            protectedBytes=ProtectedData.Protect(plaintextBytes,OptionalEntropy,DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintextBytes);
        }

        // The dot prefix and GUID give each save its own temporary file in the target's directory,
        // so concurrent saves do not share one.
        var temporaryPath=Path.Combine(directory,$".{SessionFileName}.{Guid.NewGuid():N}.tmp");

        try
        {
            await File.WriteAllBytesAsync(temporaryPath,protectedBytes,cancellationToken);
            // File.Replace needs an existing destination, hence Move on the first save; no backup
            // is kept, and metadata merge errors are ignored.
            if(File.Exists(SessionFilePath))
                File.Replace(temporaryPath,SessionFilePath,null,true);
            else
                File.Move(temporaryPath,SessionFilePath);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            // Deletes the temporary file only when the swap did not consume it, such as after a
            // failed write or cancellation.
            if(File.Exists(temporaryPath))File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// A missing file is a no-op; cancellation is checked once, before the delete.
    /// </summary>
    public Task DeleteAsync(CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if(File.Exists(SessionFilePath))
            File.Delete(SessionFilePath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runtime guard next to the SupportedOSPlatform attribute, called before any DPAPI use.
    /// </summary>
    private static void EnsureWindows()
    {
        if(!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Защищённое хранилище сессии поддерживается только в Windows.");
    }
}
