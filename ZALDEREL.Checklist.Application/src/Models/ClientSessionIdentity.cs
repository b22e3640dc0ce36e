/*
 * Describes the identity behind a client session: the user account, optional employee and
 * organization, both roles, and store locations. Email, verification time, entitlement and product
 * are optional and default to null.
 */
using ZALDEREL.Checklist.Contracts;
using System.Text.Json;

namespace ZALDEREL.Checklist.Application.Models;

public sealed record ClientSessionIdentity(
    Guid UserAccountId,
    Guid? EmployeeId,
    string DisplayName,
    Guid? OrganizationId,
    string OrganizationName,
    string EmployeeRole,
    string PlatformRole,
    IReadOnlyList<OnlineStoreLocation> StoreLocations,
    string? Email = null,
    DateTimeOffset? EmailVerifiedAtUtc = null,
    OrganizationEntitlement? Entitlement = null,
    string? ProductId = null);
