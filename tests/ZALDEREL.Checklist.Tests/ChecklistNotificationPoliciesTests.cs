/*
 * Evaluates checklist notification policies at the test kit's fixed clock, which the asserted
 * times place at 12:00 store time, 09:00 UTC, on 10 June 2025, in a UTC+3 store. Each test builds
 * a subscription and a one-item snapshot and checks which events come out; the last test also
 * follows an event into the outbox.
 */
using Shared.Notifications;
using Shared.Notifications.Zalderel;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Tests;

public sealed class ChecklistNotificationPoliciesTests : NotificationTestKit
{
    /// <summary>
    /// Passes the given task ids as the first set and an empty second set; a task left out of the
    /// first set gets no overdue alert, as MandatoryTaskAlertsAMinuteAfterItsDeadline shows.
    /// </summary>
    private IReadOnlyList<NotificationEvent> Evaluate(NotificationSubscription subscription, ScopedChecklistSnapshot snapshot, params Guid[] mandatory) =>
        new ChecklistNotificationPolicies(Clock).Evaluate(snapshot, subscription, new(mandatory.ToHashSet(), new HashSet<Guid>()));

    [Fact]
    public void DailySummaryNeedsASendTimeAndComesAtIt()
    {
        Assert.Throws<ArgumentException>(() => Subscription(NotificationKind.DailySummary).Validate());
        var subscription = Subscription(NotificationKind.DailySummary, new TimeOnly(12, 30));
        var done = Item("Открыть кассу", TaskExecutionType.Checkbox, null, true);
        // At 12:00 the 12:30 send time has not come, so nothing is produced; thirty minutes later
        // exactly one summary is scheduled at the current instant.
        Assert.Empty(Evaluate(subscription, Snapshot(done)));
        Clock.Now = Clock.Now.AddMinutes(30);
        var summary = Assert.Single(Evaluate(subscription, Snapshot(done)));
        Assert.Equal((DayKey, Clock.Now), (summary.SourceKey, summary.ScheduledAtUtc));
        Assert.StartsWith("ZALDEREL — итог дня\n10.06.2025\n\nЗадачи:\nЗапланировано: 1\nВыполнено: 1\n", summary.Text);
    }

    [Fact]
    public void UnrecordedClimateMeasurementAlertsOnceDue()
    {
        var subscription = Subscription(NotificationKind.RequiredMeasurementMissing);
        var climate = Item("Замер", TaskExecutionType.TemperatureHumidity, new TimeOnly(11, 0), false);
        var alert = Assert.Single(Evaluate(subscription, Snapshot(climate)));
        // The 11:00 time in the UTC+3 store is 08:00 UTC; this alert is scheduled at that time
        // itself, whereas the mandatory-task alert comes a minute later.
        Assert.Equal(new DateTimeOffset(2025, 6, 10, 8, 0, 0, TimeSpan.Zero), alert.ScheduledAtUtc);
        Assert.Contains("обязательного климатического замера", alert.Text);
        Assert.Empty(Evaluate(subscription, Snapshot(climate with { IsCompleted = true, RecordedAtUtc = Clock.Now.UtcDateTime })));
        Assert.Empty(Evaluate(subscription, Snapshot(climate with { ScheduledTime = new TimeOnly(12, 30) })));
    }

    [Fact]
    public void MandatoryTaskAlertsAMinuteAfterItsDeadline()
    {
        var subscription = Subscription(NotificationKind.TimedTaskDue);
        var task = Item("Проверить витрину", TaskExecutionType.Checkbox, new TimeOnly(11, 0), false);
        var alert = Assert.Single(Evaluate(subscription, Snapshot(task), task.Id));
        Assert.Equal(new DateTimeOffset(2025, 6, 10, 8, 1, 0, TimeSpan.Zero), alert.ScheduledAtUtc);
        Assert.Contains("Просрочена обязательная задача. Срок: 10.06.2025 11:00.", alert.Text);
        Assert.Empty(Evaluate(subscription, Snapshot(task)));
        Assert.Empty(Evaluate(subscription, Snapshot(task with { IsCompleted = true }), task.Id));
        // A deadline of 11:59:30 plus the one-minute delay gives 12:00:30, still after the clock's
        // 12:00, so there is no alert yet.
        Assert.Empty(Evaluate(subscription, Snapshot(task with { ScheduledTime = new TimeOnly(11, 59, 30) }), task.Id));
    }

    [Fact]
    public void QuietHoursAndAnEndedSubscriptionSendNothing()
    {
        var task = Item("Проверить витрину", TaskExecutionType.Checkbox, new TimeOnly(11, 0), false);
        // Verification that ends exactly at the current instant already counts as ended.
        var ended = Subscription(NotificationKind.TimedTaskDue) with { RecipientVerifiedUntilUtc = Clock.Now };
        Assert.Empty(Evaluate(ended, Snapshot(task), task.Id));
        Assert.Empty(Evaluate(ended with { RecipientVerifiedUntilUtc = Clock.Now.AddDays(1), Enabled = false }, Snapshot(task), task.Id));
        // Quiet until 15:00 outlasts the alert's expiry at 13:01.
        var quiet = Saved(Subscription(NotificationKind.TimedTaskDue, quiet: new QuietHours(new TimeOnly(11, 0), new TimeOnly(15, 0))));
        var alert = Assert.Single(Evaluate(quiet, Snapshot(task), task.Id));
        // Enqueueing under these quiet hours gives Disabled, the outbox lists the event as
        // Expired, and nothing is left to claim.
        Assert.Equal(DeliveryStatus.Disabled, Outbox.Enqueue(alert, quiet.Id, Gate, Clock.Now).Status);
        Assert.Equal(DeliveryCode.Expired, Outbox.List(Scope).Single().Code);
        Assert.Null(Outbox.Claim(Scope, Gate, Clock.Now));
    }
}
