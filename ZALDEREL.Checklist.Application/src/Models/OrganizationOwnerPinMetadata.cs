/*
 * Describes the owner PIN: whether it is configured, a version number and an optional last-update
 * time.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record OrganizationOwnerPinMetadata(
    bool IsConfigured,
    long Version,
    DateTimeOffset? UpdatedAtUtc);
