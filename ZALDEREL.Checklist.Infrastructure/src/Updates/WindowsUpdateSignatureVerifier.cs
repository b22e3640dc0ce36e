/*
 * Checks an update file's Authenticode signature through WinTrust and returns an
 * UpdateSignatureProof. The proof holds trust, timestamp state, a certificate hash, the product
 * name and the file version. VerifyAsync runs the blocking check on the thread pool. Verify
 * rejects reparse points, marshals the file description into unmanaged memory and opens WinTrust
 * state to read the signer and counter-signer. It then applies its own certificate checks. The
 * constructor's environment decides the revocation setting, the flags and whether self-signed
 * certificates pass.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZALDEREL.Checklist.Application.Updates;
using System.Diagnostics;

namespace ZALDEREL.Checklist.Infrastructure.Updates;

public sealed class WindowsUpdateSignatureVerifier:IUpdateSignatureVerifier{private readonly UpdateEnvironment m_environment;
 [DllImport("wintrust.dll",ExactSpelling=true,EntryPoint="WinVerifyTrust",CharSet=CharSet.Unicode)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern int WinVerifyTrust(IntPtr window,ref Guid action,ref TrustData data);
 [DllImport("wintrust.dll",ExactSpelling=true,EntryPoint="WTHelperProvDataFromStateData",CharSet=CharSet.Unicode)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
 [DllImport("wintrust.dll",ExactSpelling=true,EntryPoint="WTHelperGetProvSignerFromChain",CharSet=CharSet.Unicode)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider,uint index,[MarshalAs(UnmanagedType.Bool)]bool counter,uint counterIndex);
 /// <summary>
 /// Size must be the marshalled size; Path is marshalled as a wide string, which DestroyStructure
 /// later frees.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct FileInfoNative{public uint Size;[MarshalAs(UnmanagedType.LPWStr)]public string Path;public IntPtr Handle;public IntPtr Subject;}
 /// <summary>
 /// Read-only view of the native provider signer record; only Error, CertCount and CounterCount are
 /// used.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] private struct ProviderSigner{public uint Size;public System.Runtime.InteropServices.ComTypes.FILETIME VerifyTime;public uint CertCount;public IntPtr CertChain;public uint SignerType;public IntPtr Signer;public uint Error,CounterCount;public IntPtr CounterSigners;public IntPtr ChainContext;}
 /// <summary>
 /// Field order must match the native structure, since WinVerifyTrust reads it by reference and
 /// writes the state handle back into State for the signer lookups and the closing call.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] private struct TrustData{public uint Size;public IntPtr Policy,Sip;public uint UiChoice,Revocation,Choice;public IntPtr File;public uint StateAction;public IntPtr State,Url;public uint Flags,UiContext;public IntPtr SignatureSettings;}
 public WindowsUpdateSignatureVerifier(UpdateEnvironment environment){m_environment=environment;}
 /// <summary>
 /// The token is honoured only before the work starts; a running verification is not interrupted.
 /// </summary>
 public Task<UpdateSignatureProof> VerifyAsync(string path,CancellationToken ct){return Task.Run(()=>Verify(path),ct);}
 /// <summary>
 /// StateAction 1 keeps WinTrust state open so the signer and its counter-signer can be read
 /// afterwards. Local uses a different revocation setting and flags from every other
 /// environment. A missing or failed counter-signature does not fail verification; it only leaves
 /// timestamped false.
 /// </summary>
 UpdateSignatureProof Verify(string path){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException();PrivateUpdateStorage.RejectReparse(path);var file=new FileInfoNative{Size=(uint)Marshal.SizeOf<FileInfoNative>(),Path=path};var fileHandle=Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoNative>());Marshal.StructureToPtr(file,fileHandle,false);var data=new TrustData{Size=(uint)Marshal.SizeOf<TrustData>(),UiChoice=2,Revocation=m_environment==UpdateEnvironment.Local?0u:1u,Choice=1,File=fileHandle,StateAction=1,Flags=m_environment==UpdateEnvironment.Local?0x3010u:0x2080u};var action=new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");try{bool trusted=WinVerifyTrust(new IntPtr(-1),ref action,ref data)==0;bool timestamped=false;X509Certificate2? certificate;FileVersionInfo? version;if(trusted){var provider=WTHelperProvDataFromStateData(data.State);var signer=WTHelperGetProvSignerFromChain(provider,0,false,0);if(signer!=IntPtr.Zero){var descriptor=Marshal.PtrToStructure<ProviderSigner>(signer);if(descriptor.CounterCount>0&&descriptor.Error==0){var counter=WTHelperGetProvSignerFromChain(provider,0,true,0);if(counter!=IntPtr.Zero){var counterDescriptor=Marshal.PtrToStructure<ProviderSigner>(counter);timestamped=counterDescriptor.Error==0&&counterDescriptor.CertCount!=0;}}}}
 // A failed WinVerifyTrust returns false flags and empty strings before the file's certificate is
 // read.
 if(!trusted)return new(false,false,"","","");
 // The certificate is read again from the signed file, not from the WinTrust chain, and disposed
 // when the method ends.
 using var loadedCertificate=new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
 // The certificate must list this enhanced key usage OID. Self-signed certificates, where the
 // subject equals the issuer, are accepted only in Local.
 if(!loadedCertificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().SelectMany(x=>x.EnhancedKeyUsages.Cast<Oid>()).Any(x=>x.Value=="1.3.6.1.5.5.7.3.3")||(m_environment!=UpdateEnvironment.Local&&loadedCertificate.Subject==loadedCertificate.Issuer))return new(false,false,"","","");
 // The hash is uppercase hex of SHA-256 over the raw certificate bytes, 64 characters; a missing
 // product name or version becomes an empty string. On every exit, finally closes the WinTrust
 // state with StateAction 2, then frees the path string before the unmanaged block.
 certificate=loadedCertificate; version=FileVersionInfo.GetVersionInfo(path);return new(true,timestamped,Convert.ToHexString(SHA256.HashData(certificate.RawData)),version.ProductName??"",version.FileVersion??"");
 }finally{data.StateAction=2;WinVerifyTrust(new IntPtr(-1),ref action,ref data);Marshal.DestroyStructure<FileInfoNative>(fileHandle);Marshal.FreeHGlobal(fileHandle);}}}
