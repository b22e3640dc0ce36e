/*
 * Records for showing a platform support case with its message history, and request bodies that
 * change a case's status or priority as plain strings.
 */
namespace ZALDEREL.Checklist.Contracts.Support;

/// <summary>
/// The organization, installation and store location ids are nullable, so a case may carry any
/// combination of them or none.
/// </summary>
public sealed record PlatformSupportCaseDetails(PlatformSupportCaseRow Case, Guid? OrganizationId, Guid? InstallationId, Guid? StoreLocationId, bool DiagnosticConsent, IReadOnlyList<PlatformSupportMessageRow> Messages, string TelegramUrl);

public sealed record PlatformSupportMessageRow(string Direction, string Text, DateTimeOffset CreatedAtUtc);

public sealed record PlatformSupportStatusRequest(string Status);

public sealed record PlatformSupportPriorityRequest(string Priority);
