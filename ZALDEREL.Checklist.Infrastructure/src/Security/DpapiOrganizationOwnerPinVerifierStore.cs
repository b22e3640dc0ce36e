/*
 * Persists the organization owner's PIN verifier as a file protected by DPAPI for the current
 * Windows user. The entropy comes from the product's secure entropy prefix, so a file written
 * under another product profile does not decrypt. SaveAsync serializes the verifier to JSON,
 * protects it and swaps it into place through a temporary file; ReadAsync reverses this.
 * HasStoredVerifierAsync only checks that the file exists, so it can return true while ReadAsync
 * returns null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Infrastructure.Persistence;

namespace ZALDEREL.Checklist.Infrastructure.Security;

/// <summary>
/// Хранит только верификатор PIN владельца организации.
/// Сам PIN никогда не сохраняется; файл защищается DPAPI текущего Windows-пользователя.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiOrganizationOwnerPinVerifierStore(string? path=null,ProductProfile? product=null):ISecureOrganizationOwnerPinVerifierStore{readonly byte[] Entropy=Encoding.UTF8.GetBytes(string.Concat((product??ProductProfiles.Current).SecureEntropyPrefix," organization owner PIN verifier v1"));
 /// <summary>
 /// Without an explicit path, the file sits in the shared secure application data directory.
 /// </summary>
 readonly string _path=Path.GetFullPath(path??Path.Combine(ApplicationDataPaths.SecureDirectoryPath,"organization-owner-pin.dat"));
 static readonly JsonSerializerOptions JsonOptions=new(JsonSerializerDefaults.Web);
 public Task<bool>HasStoredVerifierAsync(CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();return Task.FromResult(File.Exists(_path));}
 /// <summary>
 /// A verifier is returned only if its version is positive, its hash is exactly 32 bytes, its salt
 /// is at least 16 bytes and it has at least 100000 iterations; a record with 50000 iterations
 /// reads as null. Decryption, JSON, IO and access errors also give null.
 /// </summary>
 public async Task<OrganizationOwnerPinVerifier?>ReadAsync(CancellationToken cancellationToken=default){if(!File.Exists(_path))return null;try
{var encrypted=await File.ReadAllBytesAsync(_path,cancellationToken);var json=ProtectedData.Unprotect(encrypted,Entropy,DataProtectionScope.CurrentUser);try{var verifier=JsonSerializer.Deserialize<OrganizationOwnerPinVerifier>(json,JsonOptions);return verifier is{Version:>0,Hash.Length:32,Salt.Length:>=16,Iterations:>=100000}?verifier:null;}finally{CryptographicOperations.ZeroMemory(json);}}
 catch(Exception exception)when(exception is CryptographicException or JsonException or IOException or UnauthorizedAccessException){return null;}}
 public async Task SaveAsync(OrganizationOwnerPinVerifier verifier,CancellationToken cancellationToken=default){var directory=Path.GetDirectoryName(_path)!;Directory.CreateDirectory(directory);var plaintext=JsonSerializer.SerializeToUtf8Bytes(verifier,JsonOptions);byte[] encrypted;try{encrypted=ProtectedData.Protect(plaintext,Entropy,DataProtectionScope.CurrentUser);}finally{CryptographicOperations.ZeroMemory(plaintext);}
 // The temporary file keeps a half-written file from taking the real name; finally zeroes the
 // protected bytes and removes any leftover temporary file.
 var temporary=Path.Combine(directory,$".organization-owner-pin.{Guid.NewGuid():N}.tmp");try{await File.WriteAllBytesAsync(temporary,encrypted,cancellationToken);if(File.Exists(_path))File.Replace(temporary,_path,null,true);else File.Move(temporary,_path);}finally{CryptographicOperations.ZeroMemory(encrypted);if(File.Exists(temporary))File.Delete(temporary);}}}
