/*
 * Reads and writes employees through EF Core, limited to the organization that owns the current
 * store location. Each public method opens its own short-lived context and first resolves that
 * organization id from the active location, so every query and insert is bound to one tenant.
 * Writes run Validate first, which trims the name on the caller's own object. Reads are untracked,
 * while updates and deactivation load the tracked row and change selected fields before saving.
 */
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

public sealed class SqliteEmployeeRepository(SqliteChecklistDatabase database, ICurrentLocationContext currentLocation) : IEmployeeRepository
{
    public async Task<IReadOnlyList<Employee>> GetAllAsync(bool activeOnly = false, CancellationToken cancellationToken = default)
    {
        ChecklistDbContext db = database.CreateContext();
        // The context is disposed asynchronously at the end of the method, and that disposal await
        // does not resume on the captured synchronization context.
        await using ConfiguredAsyncDisposable _ = db.ConfigureAwait(false);
        Guid organizationId = await GetCurrentOrganizationIdAsync(db, cancellationToken);
        // With activeOnly false, inactive employees are returned too; sorting by Id after
        // DisplayName keeps the order stable when two names match.
        return await db.Employees.AsNoTracking()
            .Where(employee => employee.OrganizationId == organizationId && (!activeOnly || employee.IsActive))
            .OrderBy(employee => employee.DisplayName)
            .ThenBy(employee => employee.Id)
            .ToListAsync(cancellationToken);
    }

    public async Task<Employee?> GetByIdAsync(Guid employeeId, CancellationToken cancellationToken = default)
    {
        ChecklistDbContext db = database.CreateContext();
        await using ConfiguredAsyncDisposable _ = db.ConfigureAwait(false);
        Guid organizationId = await GetCurrentOrganizationIdAsync(db, cancellationToken);
        // An employee of another organization yields null, just as an unknown id does.
        return await db.Employees.AsNoTracking().SingleOrDefaultAsync(employee => employee.Id == employeeId && employee.OrganizationId == organizationId, cancellationToken);
    }

    public async Task AddAsync(Employee employee, CancellationToken cancellationToken = default)
    {
        Validate(employee);
        ChecklistDbContext db = database.CreateContext();
        await using ConfiguredAsyncDisposable _ = db.ConfigureAwait(false);
        // Any OrganizationId set by the caller is overwritten on the passed object, so new rows
        // always belong to the current location's organization.
        employee.OrganizationId = await GetCurrentOrganizationIdAsync(db, cancellationToken);
        DateTime now = database.TimeProvider.GetUtcNow().UtcDateTime;
        // Timestamps are filled only when unset; a new employee with neither set gets equal
        // CreatedAtUtc and UpdatedAtUtc values.
        if (employee.CreatedAtUtc == default) employee.CreatedAtUtc = now;
        if (employee.UpdatedAtUtc == default) employee.UpdatedAtUtc = employee.CreatedAtUtc;
        db.Employees.Add(employee);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task UpdateAsync(Employee employee, CancellationToken cancellationToken = default)
    {
        Validate(employee);
        ChecklistDbContext db = database.CreateContext();
        await using ConfiguredAsyncDisposable _ = db.ConfigureAwait(false);
        Guid organizationId = await GetCurrentOrganizationIdAsync(db, cancellationToken);
        Employee? existing = await db.Employees.SingleOrDefaultAsync(item => item.Id == employee.Id && item.OrganizationId == organizationId, cancellationToken);
        if (existing is null) throw new InvalidOperationException("Сотрудник не найден.");
        // Only these four fields are copied, so the stored OrganizationId and CreatedAtUtc stay as
        // they were.
        existing.DisplayName = employee.DisplayName.Trim();
        existing.Role = employee.Role;
        existing.IsActive = employee.IsActive;
        // The timestamp comes from the caller, not from the database's TimeProvider.
        existing.UpdatedAtUtc = employee.UpdatedAtUtc;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task DeactivateAsync(Guid employeeId, DateTime updatedAtUtc, CancellationToken cancellationToken = default)
    {
        ChecklistDbContext db = database.CreateContext();
        await using ConfiguredAsyncDisposable _ = db.ConfigureAwait(false);
        Guid organizationId = await GetCurrentOrganizationIdAsync(db, cancellationToken);
        Employee? existing = await db.Employees.SingleOrDefaultAsync(employee => employee.Id == employeeId && employee.OrganizationId == organizationId, cancellationToken);
        if (existing is null) throw new InvalidOperationException("Сотрудник не найден.");
        existing.IsActive = false;
        // Deactivating an already inactive employee still saves the new timestamp.
        existing.UpdatedAtUtc = updatedAtUtc;
        await db.SaveChangesAsync(cancellationToken);
    }

    private async Task<Guid> GetCurrentOrganizationIdAsync(ChecklistDbContext db, CancellationToken cancellationToken)
    {
        // When no active location has the current id, SingleOrDefaultAsync returns the default
        // Guid, so a missing location and a disabled one fail the same way.
        Guid organizationId = await db.StoreLocations
            .Where(location => location.Id == currentLocation.LocationId && location.IsActive)
            .Select(location => location.OrganizationId)
            .SingleOrDefaultAsync(cancellationToken);
        if (organizationId == Guid.Empty) throw new InvalidOperationException("Текущая торговая точка не найдена или отключена.");
        return organizationId;
    }

    private static void Validate(Employee employee)
    {
        if (employee.Id == Guid.Empty) throw new InvalidOperationException("Сотрудник должен иметь стабильный Guid.");
        employee.DisplayName = employee.DisplayName.Trim();
        // The length is checked after trimming, so "  Ann  " is stored as "Ann" with length 3; a
        // name that is all whitespace is rejected.
        if (string.IsNullOrWhiteSpace(employee.DisplayName) || employee.DisplayName.Length > 200) throw new InvalidOperationException("Имя сотрудника должно содержать от 1 до 200 символов.");
        // A numeric value cast to the role type with no named member fails this check.
        if (!Enum.IsDefined(employee.Role)) throw new InvalidOperationException("Указана неизвестная роль сотрудника.");
    }
}
