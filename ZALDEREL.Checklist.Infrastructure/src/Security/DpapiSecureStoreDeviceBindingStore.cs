/*
 * Keeps one store-device binding in a file encrypted with Windows DPAPI, using current-user scope
 * plus product-specific entropy. SaveAsync validates the binding, serializes it to JSON, encrypts
 * it and swaps it in through a temporary file. ReadAsync reverses those steps and reports Missing
 * or Corrupted instead of throwing when the content is absent, cannot be decrypted or is
 * malformed. Plaintext buffers are zeroed after use.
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
public sealed class DpapiSecureStoreDeviceBindingStore : ISecureStoreDeviceBindingStore
{
    private const int CurrentFormatVersion = 3;
    private const string BindingFileName = "store-device.dat";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// The entropy adds the product's prefix to a fixed suffix, so a file protected under one
    /// product profile fails to decrypt under another and reads as Corrupted.
    /// </summary>
    private readonly byte[] OptionalEntropy;

    public DpapiSecureStoreDeviceBindingStore(string? bindingFilePath = null, ProductProfile? product = null)
    {
        OptionalEntropy = Encoding.UTF8.GetBytes((product ?? ProductProfiles.Current).SecureEntropyPrefix + " store device binding v1");
        // The path is made absolute once. By default it lies in the secure folder under the data
        // root as resolved at construction time.
        BindingFilePath = Path.GetFullPath(
            bindingFilePath
            ?? Path.Combine(ApplicationDataPaths.SecureDirectoryPath, BindingFileName));
    }

    public string BindingFilePath { get; }

    public async Task<SecureStoreDeviceBindingReadResult> ReadAsync(CancellationToken cancellationToken = default)
    {
        // Absence is checked before the platform check, so a missing file reports Missing even off
        // Windows.
        if (!File.Exists(BindingFilePath))
        {
            return SecureStoreDeviceBindingReadResult.Missing;
        }

        EnsureWindows();

        try
        {
            var protectedBytes = await File.ReadAllBytesAsync(BindingFilePath, cancellationToken);
            if (protectedBytes.Length == 0)
            {
                return SecureStoreDeviceBindingReadResult.Corrupted;
            }

            // With CurrentUser scope only the same Windows account can decrypt. A different user,
            // different entropy or altered bytes throw CryptographicException, which is mapped to
            // Corrupted below.
            var restoredBytes = ProtectedData.Unprotect(
                protectedBytes,
                OptionalEntropy,
                DataProtectionScope.CurrentUser);
            try
            {
                var restoredPayload = JsonSerializer.Deserialize<BindingPayload>(restoredBytes, JsonOptions);
                // Versions 2 and 3 are both accepted, while a null payload falls back to 0 and is
                // rejected.
                var compatible = new[] { 2, CurrentFormatVersion }.Contains(restoredPayload?.FormatVersion ?? 0);
                if (!compatible
                    || restoredPayload is null
                    || restoredPayload.StoreDeviceId == Guid.Empty
                    || restoredPayload.StoreLocationId == Guid.Empty
                    || string.IsNullOrWhiteSpace(restoredPayload.DeviceSecret))
                {
                    return SecureStoreDeviceBindingReadResult.Corrupted;
                }

                var binding = new StoreDeviceBinding(restoredPayload.StoreDeviceId, restoredPayload.StoreLocationId, restoredPayload.DeviceSecret)
                {
                    IsRevoked = restoredPayload.IsRevoked,
                    OfflineGrant = restoredPayload.OfflineGrantToken is null || restoredPayload.OfflineGrantPublicKey is null || restoredPayload.OfflineGrantExpiresAtUtc is null
                        ? null
                        : new OfflineEntitlementGrant(restoredPayload.OfflineGrantToken, restoredPayload.OfflineGrantPublicKey, restoredPayload.OfflineGrantExpiresAtUtc.Value)
                };

                return new SecureStoreDeviceBindingReadResult(SecureStoreDeviceBindingReadStatus.Success, binding);
            }
            finally
            {
                // This wipes the decrypted secret even when deserialization or construction
                // throws.
                CryptographicOperations.ZeroMemory(restoredBytes);
            }
        }
        catch (CryptographicException)
        {
            return SecureStoreDeviceBindingReadResult.Corrupted;
        }
        catch (IOException exception)
        {
            // I/O failures are not treated as corruption and reach the caller wrapped with a
            // message.
            throw new InvalidOperationException("Не удалось прочитать привязку магазина.", exception);
        }
        catch (JsonException)
        {
            return SecureStoreDeviceBindingReadResult.Corrupted;
        }
    }

    public async Task SaveAsync(StoreDeviceBinding binding, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(binding);
        if (binding.StoreDeviceId == Guid.Empty
            || binding.StoreLocationId == Guid.Empty
            || string.IsNullOrWhiteSpace(binding.DeviceSecret))
        {
            throw new ArgumentException("Привязка не содержит обязательные данные.", nameof(binding));
        }

        EnsureWindows();

        var directory = Path.GetDirectoryName(BindingFilePath)
                        ?? throw new InvalidOperationException("Не определена папка привязки магазина.");
        Directory.CreateDirectory(directory);

        // Format 3 is written only for revoked bindings and format 2 otherwise. For example,
        // IsRevoked false gives version 2 with IsRevoked serialized as false.
        var payload = new BindingPayload(
            binding.IsRevoked ? CurrentFormatVersion : 2,
            binding.StoreDeviceId,
            binding.StoreLocationId,
            binding.DeviceSecret,
            binding.OfflineGrant?.Token,
            binding.OfflineGrant?.PublicKey,
            binding.OfflineGrant?.ExpiresAtUtc,
            binding.IsRevoked);
        var plainBytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
        byte[] protectedBytes;
        try
        {
            protectedBytes = ProtectedData.Protect(
                plainBytes,
                OptionalEntropy,
                DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plainBytes);
        }

        // The random suffix keeps concurrent saves apart, and the shared directory keeps Replace
        // or Move on one volume.
        var temporaryPath = Path.Combine(directory, $".{BindingFileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, protectedBytes, cancellationToken);
            if (File.Exists(BindingFilePath))
            {
                // Replace requires an existing destination and keeps no backup here, so Move
                // handles first-time creation.
                File.Replace(temporaryPath, BindingFilePath, null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temporaryPath, BindingFilePath);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            // After a successful swap the temporary file is gone, so this deletes it only when
            // writing or swapping failed.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    public Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only before the delete, which then runs synchronously.
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(BindingFilePath))
        {
            File.Delete(BindingFilePath);
        }

        return Task.CompletedTask;
    }

    private static void EnsureWindows()
    {
        // The attribute only informs analyzers, so this runtime check stops non-Windows calls
        // before DPAPI is reached.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Привязка магазина поддерживается только в Windows.");
        }
    }

    /// <summary>
    /// Optional parameters take their defaults when the JSON omits grant or revocation fields. Web
    /// defaults use camelCase names and case-insensitive matching.
    /// </summary>
    private sealed record BindingPayload(
        int FormatVersion,
        Guid StoreDeviceId,
        Guid StoreLocationId,
        string DeviceSecret,
        string? OfflineGrantToken = null,
        string? OfflineGrantPublicKey = null,
        DateTimeOffset? OfflineGrantExpiresAtUtc = null,
        bool IsRevoked = false);
}
