namespace ZALDEREL.Checklist.Application.Updates;
public sealed record UpdateState(int HighestRevision = 0, string ReleaseId = "", string SHA256 = "", DateTimeOffset? DeferredUntil = null, string LastOutcome = "");
public sealed record UpdateSignatureProof(bool WindowsTrustValid, bool TimestampValid, string CertificateSHA256, string ProductName, string FileVersion)
{
 /// <summary>
 /// A two-part PublicVersion has Build -1, so "1.2" expects 1.2.0.BuildRevision. Local releases skip
 /// the timestamp check. Trailing NULs and spaces are trimmed from version-resource strings.
 /// </summary>
 public bool Matches(ZALDEREL.Checklist.Contracts.Updates.UpdateManifest manifest,UpdateReleaseGate gate){if(!Version.TryParse(manifest.PublicVersion,out var version))return false;var expected=new Version(version.Major,version.Minor,Math.Max(0,version.Build),manifest.BuildRevision);return WindowsTrustValid&&(gate.Environment==UpdateEnvironment.Local||TimestampValid)&&string.Equals(CertificateSHA256,manifest.PublisherIdentity,StringComparison.OrdinalIgnoreCase)&&ProductName.TrimEnd('\0',' ')==gate.Identity.ProductId&&Version.TryParse(FileVersion.TrimEnd('\0',' '),out var actual)&&actual==expected;}
}
