/*
 * Defines the Entity Framework Core model for the checklist database: every entity is mapped to
 * its own table, with keys, length limits, enum-to-int conversions, defaults, check constraints
 * and indexes. Store-level tables point to StoreLocation through the pair OrganizationId plus
 * store Id, so a row cannot name a store from another organization. Almost every relationship uses
 * Restrict, so parents with dependent rows cannot be deleted. Only per-store settings, bootstrap
 * state and sync records cascade when their store is deleted. The outbox table has no foreign keys
 * and stands apart from the rest of the model.
 */
using Microsoft.EntityFrameworkCore;
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Infrastructure.Persistence.Sync;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

/// <summary>
/// SQLite-контекст чек-листа: организации, магазины, сотрудники, задачи, выполнения,
/// журнал Т/В, состояние синхронизации и очередь исходящих синхронизационных операций.
/// </summary>
public sealed class ChecklistDbContext : DbContext
{
    /// <summary>
    /// The context has no OnConfiguring override, so the options passed in must already name the
    /// database provider and connection.
    /// </summary>
    public ChecklistDbContext(DbContextOptions<ChecklistDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each set is created through Set&lt;T&gt;() on every access rather than stored in a field;
    /// the table mapping comes from OnModelCreating below.
    /// </summary>
    public DbSet<Organization> Organizations => Set<Organization>();

    public DbSet<StoreLocation> StoreLocations => Set<StoreLocation>();

    public DbSet<Employee> Employees => Set<Employee>();

    public DbSet<EmployeeStoreLocation> EmployeeStoreLocations => Set<EmployeeStoreLocation>();

    public DbSet<TaskDefinition> TaskDefinitions => Set<TaskDefinition>();

    public DbSet<TaskExecution> TaskExecutions => Set<TaskExecution>();

    public DbSet<TemperatureHumidityReading> TemperatureHumidityReadings => Set<TemperatureHumidityReading>();

    public DbSet<TaskHistorySnapshot> TaskHistorySnapshots => Set<TaskHistorySnapshot>();

    public DbSet<SecuritySettings> SecuritySettings => Set<SecuritySettings>();

    /// <summary>Правила дня магазина.</summary>
    public DbSet<DailyRule> DailyRules => Set<DailyRule>();

    /// <summary>Настройки магазина (одна запись на магазин).</summary>
    public DbSet<StoreSettings> StoreSettings => Set<StoreSettings>();

    /// <summary>Состояние первичной загрузки данных с серверного контура.</summary>
    public DbSet<StoreBootstrapState> StoreBootstrapStates => Set<StoreBootstrapState>();

    /// <summary>Записи синхронизации с серверным контуром.</summary>
    public DbSet<ServerSyncRecord> ServerSyncRecords => Set<ServerSyncRecord>();

    /// <summary>Исходящая очередь отправки операций серверу.</summary>
    public DbSet<StoreSyncOutboxEntity> StoreSyncOutbox => Set<StoreSyncOutboxEntity>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Relationships here use HasOne<T>().WithMany() with no navigation properties, so links
        // exist only as foreign key columns and must be loaded by explicit queries.
        modelBuilder.Entity<Organization>(entity =>
        {
            entity.ToTable("Organizations");
            entity.HasKey(entity => entity.Id);
            entity.Property(entity => entity.Name).HasMaxLength(200).IsRequired();
        });

        modelBuilder.Entity<StoreLocation>(entity =>
        {
            entity.ToTable("StoreLocations");
            entity.HasKey(entity => entity.Id);
            entity.Property(entity => entity.Name).HasMaxLength(200).IsRequired();

            // Составной альтернативный ключ (принципал для композитных внешних ключей дочерних таблиц)
            // и ускоряющий загрузку списка магазинов индекс.
            entity.HasAlternateKey(entity => new { entity.OrganizationId, entity.Id });
            // The index matches listing one organization's stores in DisplayOrder. It is not
            // unique, so two stores may share an order value.
            entity.HasIndex(entity => new { entity.OrganizationId, entity.DisplayOrder });

            // Restrict means deleting an organization that still has stores fails instead of
            // removing them.
            entity.HasOne<Organization>()
                .WithMany()
                .HasForeignKey(entity => entity.OrganizationId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Employee>(entity =>
        {
            entity.ToTable("Employees");
            entity.HasKey(entity => entity.Id);

            // Составной альтернативный ключ (принципал для композитных внешних ключей дочерних таблиц)
            // и ускоряющий загрузку списка сотрудников для входа индекс.
            entity.HasAlternateKey(entity => new { entity.OrganizationId, entity.Id });
            entity.Property(entity => entity.DisplayName).HasMaxLength(200).IsRequired();
            // The enum is stored as its integer value, so renumbering enum members changes the
            // meaning of rows already saved. The same holds for every HasConversion<int> in this
            // model.
            entity.Property(entity => entity.Role).HasConversion<int>();
            // Column order lets one index serve a filter on organization and active flag and
            // return names already sorted.
            entity.HasIndex(entity => new { entity.OrganizationId, entity.IsActive, entity.DisplayName });

            entity.HasOne<Organization>()
                .WithMany()
                .HasForeignKey(entity => entity.OrganizationId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<EmployeeStoreLocation>(entity =>
        {
            entity.ToTable("EmployeeStoreLocations");
            entity.HasKey(entity => entity.Id);

            // Составные ссылки гарантируют, что магазин принадлежит той же организации,
            // что и сотрудник.
            entity.HasIndex(entity => new { entity.EmployeeId, entity.StoreLocationId }).IsUnique();
            // The unique pair above rejects a second link between the same employee and store.
            // This index serves lookups of all links for a store within an organization.
            entity.HasIndex(entity => new { entity.OrganizationId, entity.StoreLocationId });

            // Example: an employee in organization 1 linked with OrganizationId 2 has no matching
            // (2, EmployeeId) row in Employees, so the insert fails on the foreign key.
            entity.HasOne<Employee>()
                .WithMany()
                .HasForeignKey(entity => new { entity.OrganizationId, entity.EmployeeId })
                .HasPrincipalKey(entity => new { entity.OrganizationId, entity.Id })
                .OnDelete(DeleteBehavior.Restrict);

            entity.HasOne<StoreLocation>()
                .WithMany()
                .HasForeignKey(entity => new { entity.OrganizationId, entity.StoreLocationId })
                .HasPrincipalKey(entity => new { entity.OrganizationId, entity.Id })
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<TaskDefinition>(entity =>
        {
            // The check rejects a stored MonthlyWindowDays outside 1 to 28. An explicit 0 or 29
            // makes SaveChanges fail with a database error.
            entity.ToTable("TaskDefinitions", table => table.HasCheckConstraint(
                "CK_TaskDefinitions_MonthlyWindowDays",
                "MonthlyWindowDays >= 1 AND MonthlyWindowDays <= 28"));
            entity.HasKey(entity => entity.Id);
            entity.Property(entity => entity.Name).HasMaxLength(200).IsRequired();
            entity.Property(entity => entity.Description).HasMaxLength(1000);
            entity.Property(entity => entity.DayBlock).HasConversion<int>();
            entity.Property(entity => entity.ExecutionType).HasConversion<int>();
            entity.Property(entity => entity.ScheduleType).HasConversion<int>();
            entity.Property(entity => entity.ScheduledDayOfWeek).HasConversion<int?>();
            // An int left at 0 is not sent on insert and the database stores 1, which keeps new
            // rows within the check constraint.
            entity.Property(entity => entity.MonthlyWindowDays).HasDefaultValue(1);
            entity.Property(entity => entity.MetricUnit).HasMaxLength(32);
            // For a bool whose database default is true, EF Core leaves the value out on insert only
            // when it is true, so a false value is sent and kept. AnswerRequired below behaves the
            // same way.
            entity.Property(entity => entity.NumberAllowsFraction).HasDefaultValue(true);
            entity.Property(entity => entity.AnswerRequired).HasDefaultValue(true);
            // A value left at 0 is not sent and is stored as 2000.
            entity.Property(entity => entity.TextMaxLength).HasDefaultValue(2000);
            // The column order fits loading one store's tasks filtered by deleted and active flags
            // and then by schedule type.
            entity.HasIndex(entity => new
            {
                entity.StoreLocationId,
                entity.IsDeleted,
                entity.IsActive,
                entity.ScheduleType
            });

            entity.HasOne<StoreLocation>()
                .WithMany()
                .HasForeignKey(entity => entity.StoreLocationId)
                .OnDelete(DeleteBehavior.Restrict);

            // Tasks hold their assignee by Id only, and Restrict stops deleting an employee who is
            // still assigned a task.
            entity.HasOne<Employee>()
                .WithMany()
                .HasForeignKey(entity => entity.AssignedEmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<TaskExecution>(entity =>
        {
            // Offsets are in minutes, so the range -840 to 840 allows UTC-14:00 to UTC+14:00. A
            // null offset is accepted.
            entity.ToTable("TaskExecutions", table => table.HasCheckConstraint(
                "CK_TaskExecutions_CompletedAtUtcOffsetMinutes",
                "CompletedAtUtcOffsetMinutes IS NULL OR (CompletedAtUtcOffsetMinutes >= -840 AND CompletedAtUtcOffsetMinutes <= 840)"));
            entity.Property(entity => entity.TextAnswer).HasMaxLength(4000);
            entity.HasKey(entity => entity.Id);
            // At most one execution may exist per task and work date, so a second completion for
            // the same day must update the existing row.
            entity.HasIndex(entity => new { entity.TaskDefinitionId, entity.WorkDate }).IsUnique();

            entity.HasOne<TaskDefinition>()
                .WithMany()
                .HasForeignKey(entity => entity.TaskDefinitionId)
                .OnDelete(DeleteBehavior.Restrict);

            entity.HasOne<Employee>()
                .WithMany()
                .HasForeignKey(entity => entity.CompletedByEmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<TemperatureHumidityReading>(entity =>
        {
            entity.ToTable("TemperatureHumidityReadings", table => table.HasCheckConstraint(
                "CK_TemperatureHumidityReadings_RecordedAtUtcOffsetMinutes",
                "RecordedAtUtcOffsetMinutes IS NULL OR (RecordedAtUtcOffsetMinutes >= -840 AND RecordedAtUtcOffsetMinutes <= 840)"));
            entity.HasKey(entity => entity.Id);
            // Both readings are declared with 8 digits in total and 2 after the decimal point.
            entity.Property(entity => entity.TemperatureC).HasPrecision(8, 2);
            entity.Property(entity => entity.HumidityPercent).HasPrecision(8, 2);
            // This index is not unique, unlike the one on executions, so a task may have several
            // readings on the same work date.
            entity.HasIndex(entity => new { entity.TaskDefinitionId, entity.WorkDate });

            entity.HasOne<TaskDefinition>()
                .WithMany()
                .HasForeignKey(entity => entity.TaskDefinitionId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<TaskHistorySnapshot>(entity =>
        {
            // Snapshots repeat the task definition's columns and limits, so a change to
            // TaskDefinition's mapping needs the same change here to keep snapshots consistent.
            entity.ToTable("TaskHistorySnapshots", table => table.HasCheckConstraint(
                "CK_TaskHistorySnapshots_MonthlyWindowDays",
                "MonthlyWindowDays >= 1 AND MonthlyWindowDays <= 28"));
            entity.HasKey(entity => entity.Id);
            entity.Property(entity => entity.Name).HasMaxLength(200).IsRequired();
            entity.Property(entity => entity.Description).HasMaxLength(1000);
            entity.Property(entity => entity.AssignedEmployeeNameSnapshot).HasMaxLength(200);
            entity.Property(entity => entity.CompletedByEmployeeNameSnapshot).HasMaxLength(200);
            entity.Property(entity => entity.DayBlock).HasConversion<int>();
            entity.Property(entity => entity.ExecutionType).HasConversion<int>();
            entity.Property(entity => entity.ScheduleType).HasConversion<int>();
            entity.Property(entity => entity.ScheduledDayOfWeek).HasConversion<int?>();
            entity.Property(entity => entity.MonthlyWindowDays).HasDefaultValue(1);
            entity.Property(entity => entity.MetricUnit).HasMaxLength(32);
            entity.Property(entity => entity.NumberAllowsFraction).HasDefaultValue(true);
            entity.Property(entity => entity.AnswerRequired).HasDefaultValue(true);
            entity.Property(entity => entity.TextMaxLength).HasDefaultValue(2000);
            // One snapshot per task and work date. The separate WorkDate index serves date-range
            // queries across all tasks.
            entity.HasIndex(entity => new { entity.TaskDefinitionId, entity.WorkDate }).IsUnique();
            entity.HasIndex(entity => entity.WorkDate);

            // Принадлежность организации берётся из связанного определения задачи (FK в исходник
            // организации нет — чтобы история не зависела от конфигурации задач).
            entity.HasOne<TaskDefinition>()
                .WithMany()
                .HasForeignKey(entity => entity.TaskDefinitionId)
                .OnDelete(DeleteBehavior.Restrict);

            // Two foreign keys point to Employees, one for the assignee and one for whoever
            // completed the task. Both are Restrict, so an employee named in history cannot be
            // deleted.
            entity.HasOne<Employee>()
                .WithMany()
                .HasForeignKey(entity => entity.AssignedEmployeeId)
                .OnDelete(DeleteBehavior.Restrict);

            entity.HasOne<Employee>()
                .WithMany()
                .HasForeignKey(entity => entity.CompletedByEmployeeId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<SecuritySettings>(entity =>
        {
            entity.ToTable("SecuritySettings");
            entity.HasKey(entity => entity.Id);
            entity.Property(entity => entity.PinHash).IsRequired();
            entity.Property(entity => entity.PinSalt).IsRequired();
            // The hash, salt and algorithm name must all be present. An unset required string
            // fails validation on save.
            entity.Property(entity => entity.PinHashAlgorithm).HasMaxLength(32).IsRequired();

            // Не более одного ПИН-кода на организацию.
            entity.HasIndex(entity => entity.OrganizationId).IsUnique();

            entity.HasOne<Organization>()
                .WithMany()
                .HasForeignKey(entity => entity.OrganizationId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<DailyRule>(entity =>
        {
            entity.ToTable("DailyRules");
            entity.HasKey(entity => entity.Id);
            entity.Property(entity => entity.Title).HasMaxLength(200).IsRequired();
            entity.Property(entity => entity.Body).HasMaxLength(4000).IsRequired();

            // Rules are listed per store in DisplayOrder. Equal order values are allowed because
            // the index is not unique.
            entity.HasIndex(entity => new { entity.StoreLocationId, entity.DisplayOrder });

            entity.HasOne<StoreLocation>()
                .WithMany()
                .HasForeignKey(entity => entity.StoreLocationId)
                .OnDelete(DeleteBehavior.Restrict);
        });

        // The primary key is the store Id itself, so a second settings row for the same store
        // violates the key.
        modelBuilder.Entity<StoreSettings>(entity =>
        {
            entity.ToTable("StoreSettings");
            // Один экземпляр на магазин.
            entity.HasKey(entity => entity.StoreLocationId);

            // Cascade removes the settings row together with its store; elsewhere, the store's
            // Restrict relationships still block the store's deletion while tasks, rules or
            // employee links remain.
            entity.HasOne<StoreLocation>()
                .WithOne()
                .HasForeignKey<StoreSettings>(entity => entity.StoreLocationId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<StoreBootstrapState>(entity =>
        {
            entity.ToTable("StoreBootstrapStates");
            // Keyed by store alone, but the foreign key uses the organization and store pair, so
            // the stored OrganizationId must match the store's own organization.
            entity.HasKey(entity => entity.StoreLocationId);

            entity.HasOne<StoreLocation>()
                .WithMany()
                .HasForeignKey(entity => new { entity.OrganizationId, entity.StoreLocationId })
                .HasPrincipalKey(entity => new { entity.OrganizationId, entity.Id })
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ServerSyncRecord>(entity =>
        {
            entity.ToTable("ServerSyncRecords");

            // The three-part key allows one record per entity per store. The same EntityId of a
            // given type may appear once for each store.
            entity.HasKey(entity => new { entity.EntityType, entity.EntityId, entity.StoreLocationId });
            entity.Property(entity => entity.EntityType).HasConversion<int>();
            // ContentHash is required and limited to 64 characters.
            entity.Property(entity => entity.ContentHash).HasMaxLength(64).IsRequired();
            // Serves loading every sync record of one type for one store of one organization.
            entity.HasIndex(entity => new { entity.OrganizationId, entity.StoreLocationId, entity.EntityType });

            entity.HasOne<StoreLocation>()
                .WithMany()
                .HasForeignKey(entity => new { entity.OrganizationId, entity.StoreLocationId })
                .HasPrincipalKey(entity => new { entity.OrganizationId, entity.Id })
                .OnDelete(DeleteBehavior.Cascade);
        });

        // The outbox has no relationships, so its rows are not checked against stores and no
        // cascade touches them when a store is removed.
        modelBuilder.Entity<StoreSyncOutboxEntity>(entity =>
        {
            entity.ToTable("StoreSyncOutbox");
            // OperationId is the primary key, so enqueuing the same operation twice fails on
            // insert instead of creating a duplicate.
            entity.HasKey(entity => entity.OperationId);
            entity.Property(entity => entity.MutationType).HasConversion<int>();
            entity.Property(entity => entity.Status).HasConversion<int>();
            entity.Property(entity => entity.Payload).IsRequired();
            entity.Property(entity => entity.LastErrorCode).HasMaxLength(100);
            // The index fits reading one device's entries for a store by status in CreatedAtUtc
            // order, with the oldest first.
            entity.HasIndex(entity => new { entity.StoreDeviceId, entity.StoreLocationId, entity.Status, entity.CreatedAtUtc });
        });
    }
}
