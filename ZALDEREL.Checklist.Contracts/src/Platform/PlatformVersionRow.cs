/*
 * Per-version row of installation and active counts, optional last-seen time and product.
 */
namespace ZALDEREL.Checklist.Contracts.Platform;

public sealed record PlatformVersionRow(
    string AppVersion,
    int Installations,
    int ActiveInstallations,
    DateTime? LastSeenAtUtc,
    string ProductId = ProductIdentifiers.Unknown);
