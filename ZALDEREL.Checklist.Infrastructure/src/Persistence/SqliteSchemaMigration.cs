namespace ZALDEREL.Checklist.Infrastructure.Persistence;

/// <summary>
/// Один упорядоченный последовательный шаг миграции схемы.
/// Перевод схемы из <see cref="FromVersion"/> в <see cref="ToVersion"/> — ровно на одну версию:
/// цепочка миграций всегда идёт только вперёд, без пропусков и даунгрейдов.
/// </summary>
public sealed class SqliteSchemaMigration
{
    public SqliteSchemaMigration(
        int fromVersion,
        int toVersion,
        Func<ChecklistDbContext, CancellationToken, Task> applyAsync)
    {
        // Version 0 is accepted as a starting point. Negative versions throw.
        if (fromVersion < 0) throw new ArgumentOutOfRangeException(nameof(fromVersion));
        // For example, 3→4 is accepted, while 3→3 and 3→5 throw.
        if (toVersion != fromVersion + 1)
            throw new ArgumentException(
                "Миграция должна переводить схему ровно на одну следующую версию.",
                nameof(toVersion));

        FromVersion = fromVersion;
        ToVersion = toVersion;
        // A null delegate fails here, when the migration is built, rather than later when the
        // chain runs.
        ApplyAsync = applyAsync ?? throw new ArgumentNullException(nameof(applyAsync));
    }

    public int FromVersion { get; }

    public int ToVersion { get; }

    public Func<ChecklistDbContext, CancellationToken, Task> ApplyAsync { get; }
}
