/*
 * Lets an owner signed in with a user account create store locations, list archived ones, and
 * archive or restore them through the gateway. Each public method checks the session role first
 * and returns an Unauthorized result without calling the gateway. Creation also normalizes the
 * name, while archive and restore share one path that rejects an empty id locally. Unlike the
 * device service, none of these calls needs a selected store location.
 */
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;
using System.Text;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class OwnerStoreLocationManagementService(
    IOnlineSessionContext sessionContext,
    IStoreLocationManagementGateway gateway) : IOwnerStoreLocationManagementService
{
    public Task<StoreLocationCreationResult> CreateAsync(
        string? name,
        CancellationToken cancellationToken = default)
    {
        var session = sessionContext.Session;
        if (session is not
            {
                PrincipalType: RuntimePrincipalType.UserAccount,
                EmployeeRole: EmployeeRole.Owner
            })
        {
            return Task.FromResult(new StoreLocationCreationResult(
                StoreLocationCreationStatus.Unauthorized,
                null));
        }

        var normalizedName = NormalizeName(name);
        if (normalizedName is null)
        {
            return Task.FromResult(new StoreLocationCreationResult(
                StoreLocationCreationStatus.InvalidName,
                null));
        }

        // The gateway's task is returned directly, while every local rejection above is returned
        // as an already completed task.
        return gateway.CreateAsync(normalizedName, cancellationToken);
    }

    public Task<ArchivedStoreLocationListResult> ListArchivedAsync(
        CancellationToken cancellationToken = default)
    {
        if (!IsOwnerSession())
        {
            return Task.FromResult(new ArchivedStoreLocationListResult(
                StoreLocationArchiveStatus.Unauthorized,
                null));
        }

        return gateway.ListArchivedAsync(cancellationToken);
    }

    public Task<StoreLocationArchiveStatus> ArchiveAsync(
        Guid storeLocationId,
        CancellationToken cancellationToken = default)
        => ChangeArchiveStateAsync(storeLocationId, archive: true, cancellationToken);

    public Task<StoreLocationArchiveStatus> RestoreAsync(
        Guid storeLocationId,
        CancellationToken cancellationToken = default)
        => ChangeArchiveStateAsync(storeLocationId, archive: false, cancellationToken);

    private Task<StoreLocationArchiveStatus> ChangeArchiveStateAsync(
        Guid storeLocationId,
        bool archive,
        CancellationToken cancellationToken)
    {
        if (!IsOwnerSession())
            return Task.FromResult(StoreLocationArchiveStatus.Unauthorized);

        if (storeLocationId == Guid.Empty)
            return Task.FromResult(StoreLocationArchiveStatus.InvalidStoreLocation);

        return archive
            ? gateway.ArchiveAsync(storeLocationId, cancellationToken)
            : gateway.RestoreAsync(storeLocationId, cancellationToken);
    }

    private bool IsOwnerSession()
    {
        var session = sessionContext.Session;
        return session is not null
            && session.PrincipalType == RuntimePrincipalType.UserAccount
            && session.EmployeeRole == EmployeeRole.Owner;
    }

    /// <summary>
    /// Returns null for any name to be rejected, otherwise the trimmed NFKC form that is passed to
    /// the gateway.
    /// </summary>
    private static string? NormalizeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // NFKC folds compatibility characters, for example fullwidth letters to their ASCII forms
        // or the ligature U+FB01 to "fi". Because this can change the length, the range check runs
        // on the normalized text.
        var normalized = name.Trim().Normalize(NormalizationForm.FormKC);
        // Allows 1 to 200 UTF-16 chars; a control char anywhere, such as a tab in "A\tB", rejects
        // the whole name.
        if (normalized.Length is < 1 or > 200
            || normalized.Any(char.IsControl))
        {
            return null;
        }

        return normalized;
    }
}
