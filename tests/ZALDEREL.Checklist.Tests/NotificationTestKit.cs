/*
 * A base class that gives each notification test its own SQLite outbox in a temp folder and a
 * fresh scope. It also provides factories for subscriptions, events and checklist snapshots, all
 * stamped from one fixed clock. xUnit builds a new instance for each test, so no outbox state is
 * shared, and Dispose removes the folder.
 */
using Shared.Notifications;
using Shared.Notifications.Zalderel;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Tests;

/// <summary>An outbox in a temp folder, a Zalderel scope and a clock at 12:00 Moscow time on 10.06.2025.</summary>
public abstract class NotificationTestKit : IDisposable
{
    protected const string Zone = "Europe/Moscow";
    protected const string DayKey = "day/2025-06-10";
    private readonly string _folder = Directory.CreateTempSubdirectory("notifications-tests-").FullName;
    /// <summary>
    /// 09:00 UTC is 12:00 in the Moscow zone, which is UTC+3.
    /// </summary>
    internal readonly FixedClock Clock = new(new DateTimeOffset(2025, 6, 10, 9, 0, 0, TimeSpan.Zero));
    /// <summary>
    /// New ids for each instance keep scopes distinct between tests.
    /// </summary>
    protected readonly NotificationScope Scope = new("zalderel-checklist", Guid.NewGuid(), Guid.NewGuid());
    protected readonly NotificationProductGate Gate = new() { ZalderelEnabled = true };
    protected readonly NotificationOutbox Outbox;

    protected NotificationTestKit() => Outbox = new NotificationOutbox(Path.Combine(_folder, "test.notifications.sqlite"));

    /// <summary>
    /// Each subscription gets a new id, revision 1 and recipient 100500, plus a time set one day
    /// after the clock.
    /// </summary>
    protected NotificationSubscription Subscription(NotificationKind kind, TimeOnly? sendAt = null, QuietHours? quiet = null,
                                                    DeliveryChannel channel = DeliveryChannel.Telegram) =>
        new(Guid.NewGuid(), Scope, 1, true, channel, RecipientKind.User, "100500", "bot", Clock.Now.AddDays(1), Zone,
            new NotificationPolicy(kind, true, sendAt, quiet));

    protected NotificationSubscription Saved(NotificationSubscription subscription)
    {
        Outbox.SaveSubscription(subscription, Clock.Now);
        return subscription;
    }

    /// <summary>
    /// Events are stamped at the clock time and expire 60 minutes later, which is the boundary the
    /// dispatch tests cross.
    /// </summary>
    protected NotificationEvent Event(string key = "task/1", NotificationKind kind = NotificationKind.TimedTaskDue) =>
        new(Scope, NotificationSource.ChecklistSnapshot, key, kind, Clock.Now, Clock.Now, Clock.Now.AddMinutes(60), "ZALDEREL · <тест>");

    protected static TodayTaskState Item(string name, TaskExecutionType type, TimeOnly? at, bool done) =>
        new(Guid.NewGuid(), name, "", TaskDayBlock.Day, type, TaskScheduleType.Daily, at, done, null, null, null, null);

    protected ScopedChecklistSnapshot Snapshot(params TodayTaskState[] tasks) =>
        new(Scope, Clock.Now, new TodayChecklistSnapshot(new DateOnly(2025, 6, 10), tasks), new ProductionSummaryInfo(1, 1, 1, 0, false));

    public void Dispose() => Directory.Delete(_folder, true);
}
