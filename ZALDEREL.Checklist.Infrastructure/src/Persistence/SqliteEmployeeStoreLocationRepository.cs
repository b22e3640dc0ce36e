/*
 * Reads and changes the links between employees and store locations, keeping every query within
 * one organization. That organization comes from the current location context: each public method
 * opens its own database context, looks up the organization of the current location, and filters
 * by it. Lookups read assignments and locations. AddAsync checks that the employee and location
 * are active before it inserts. RemoveAsync refuses to drop access while the employee still has
 * tasks at that location.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

/// <summary>Назначения сотрудников на торговые точки.</summary>
public sealed class SqliteEmployeeStoreLocationRepository : IEmployeeStoreLocationRepository
{
    private readonly SqliteChecklistDatabase _database;
    /// <summary>
    /// Its LocationId is read again on every call, so the organization can follow the current
    /// location between calls.
    /// </summary>
    private ICurrentLocationContext _currentLocation;

    /// <summary>Создаёт репозиторий назначений.</summary>
    public SqliteEmployeeStoreLocationRepository(
        SqliteChecklistDatabase database,
        ICurrentLocationContext currentLocation
    )
    {
        _database = database;
        _currentLocation = currentLocation;
    }

    /// <summary>Загружает точки, к которым привязан сотрудник.</summary>
    public async Task<IReadOnlyList<StoreLocation>> GetLocationsForEmployeeAsync(
        Guid employeeId,
        CancellationToken cancellationToken = default
    )
    {
        // A fresh context per call, disposed when the method returns. Entities from other calls
        // are not tracked here.
        await using ChecklistDbContext db = _database.CreateContext();
        // Throws if the current location is missing or inactive, so no query runs without an
        // organization scope.
        Guid organizationId = await GetCurrentOrganizationIdAsync(
            db,
            cancellationToken: cancellationToken
        );
        // Returns the organization's locations that have a matching assignment row, sorted by
        // DisplayOrder and then Name. An employee with no assignments gets an empty list.
        return await db
            .StoreLocations.AsNoTracking()
            .Where(location =>
                location.OrganizationId == organizationId
                && db
                    .EmployeeStoreLocations.Any(assignment =>
                        assignment.OrganizationId == organizationId
                        && assignment.EmployeeId == employeeId
                        && assignment.StoreLocationId == location.Id
                    )
            )
            .OrderBy(location => location.DisplayOrder)
            .ThenBy(location => location.Name)
            .ToListAsync(cancellationToken);
    }

    private async Task<Guid> GetCurrentOrganizationIdAsync(
        ChecklistDbContext db,
        CancellationToken cancellationToken
    )
    {
        // An inactive location is filtered out like a missing one. SingleOrDefaultAsync then
        // yields Guid.Empty, and it throws if more than one row matches.
        Guid organizationId = await db
            .StoreLocations.Where(location =>
                location.Id == _currentLocation.LocationId && location.IsActive
            )
            .Select(location => location.OrganizationId)
            .SingleOrDefaultAsync(cancellationToken);
        // Guid.Empty is the marker that no active current location was found.
        if (organizationId == Guid.Empty)
        {
            throw new InvalidOperationException(
                "Текущая торговая точка не найдена или отключена."
            );
        }
        return organizationId;
    }

    /// <summary>Проверяет доступ сотрудника к точке.</summary>
    public async Task<bool> HasAccessAsync(
        Guid employeeId,
        Guid storeLocationId,
        CancellationToken cancellationToken = default
    )
    {
        await using ChecklistDbContext db = _database.CreateContext();
        Guid organizationId = await GetCurrentOrganizationIdAsync(
            db,
            cancellationToken: cancellationToken
        );
        // True only if the assignment exists and the employee and the location are both active in
        // the same organization. An assignment to a deactivated location therefore grants no
        // access.
        return await db.EmployeeStoreLocations.AnyAsync(
            assignment =>
                assignment.OrganizationId == organizationId
                && assignment.EmployeeId == employeeId
                && assignment.StoreLocationId == storeLocationId
                && db.Employees.Any(employee =>
                    employee.Id == employeeId
                    && employee.OrganizationId == organizationId
                    && employee.IsActive
                )
                && db.StoreLocations.Any(location =>
                    location.Id == storeLocationId
                    && location.OrganizationId == organizationId
                    && location.IsActive
                ),
            cancellationToken
        );
    }

    /// <summary>Добавляет назначение, если его ещё нет.</summary>
    public async Task AddAsync(
        EmployeeStoreLocation assignment,
        CancellationToken cancellationToken = default
    )
    {
        // Checked before any database work. The caller must set the Id.
        if (assignment.Id == Guid.Empty)
        {
            throw new InvalidOperationException("Назначение должно иметь стабильный Guid.");
        }
        await using ChecklistDbContext db = _database.CreateContext();
        Guid organizationId = await GetCurrentOrganizationIdAsync(
            db,
            cancellationToken: cancellationToken
        );
        // Both the employee and the location must be active and belong to the current
        // organization, or the add fails with an exception.
        bool employeeExists = await db.Employees.AnyAsync(
            employee =>
                employee.Id == assignment.EmployeeId
                && employee.OrganizationId == organizationId
                && employee.IsActive,
            cancellationToken
        );
        if (!employeeExists)
        {
            throw new InvalidOperationException("Активный сотрудник текущей организации не найден.");
        }
        bool locationExists = await db.StoreLocations.AnyAsync(
            location =>
                location.Id == assignment.StoreLocationId
                && location.OrganizationId == organizationId
                && location.IsActive,
            cancellationToken
        );
        if (!locationExists)
        {
            throw new InvalidOperationException(
                "Активная торговая точка текущей организации не найдена."
            );
        }

        // Matches on the employee and location pair alone. If the pair already exists, the method
        // returns without saving, so a repeated add changes nothing.
        bool exists = await db.EmployeeStoreLocations.AnyAsync(
            item =>
                item.EmployeeId == assignment.EmployeeId
                && item.StoreLocationId == assignment.StoreLocationId,
            cancellationToken
        );

        if (!exists)
        {
            // Any organization the caller set is replaced with the current one.
            assignment.OrganizationId = organizationId;
            DateTime now = _database.TimeProvider.GetUtcNow().UtcDateTime;
            // Timestamps the caller set are kept. If both are unset, CreatedAtUtc becomes now and
            // UpdatedAtUtc copies it, so the two values are equal.
            if (assignment.CreatedAtUtc == default)
            {
                assignment.CreatedAtUtc = now;
            }
            if (assignment.UpdatedAtUtc == default)
            {
                assignment.UpdatedAtUtc = assignment.CreatedAtUtc;
            }
            db.EmployeeStoreLocations.Add(assignment);
            await db.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>Удаляет назначение.</summary>
    public async Task RemoveAsync(
        Guid employeeId,
        Guid storeLocationId,
        CancellationToken cancellationToken = default
    )
    {
        await using ChecklistDbContext db = _database.CreateContext();
        Guid organizationId = await GetCurrentOrganizationIdAsync(
            db,
            cancellationToken: cancellationToken
        );
        // A missing assignment makes the removal a silent no-op. SingleOrDefaultAsync throws if
        // the triple matches more than one row.
        EmployeeStoreLocation? assignment = await db.EmployeeStoreLocations.SingleOrDefaultAsync(
            item =>
                item.OrganizationId == organizationId
                && item.EmployeeId == employeeId
                && item.StoreLocationId == storeLocationId,
            cancellationToken
        );

        if (assignment is not null)
        {
            // Any task definition that assigns this employee at this location blocks the removal.
            // The employee would otherwise keep tasks at a location they can no longer access.
            bool hasAssignedTasks = await db.TaskDefinitions.AnyAsync(
                task => task.AssignedEmployeeId == employeeId
                    && task.StoreLocationId == storeLocationId,
                cancellationToken
            );
            if (hasAssignedTasks)
            {
                throw new InvalidOperationException(
                    "Нельзя отозвать доступ, пока сотруднику назначены задачи этой торговой точки."
                );
            }

            // The delete is saved only after the task check passes.
            db.EmployeeStoreLocations.Remove(assignment);
            await db.SaveChangesAsync(cancellationToken);
        }
    }
}
