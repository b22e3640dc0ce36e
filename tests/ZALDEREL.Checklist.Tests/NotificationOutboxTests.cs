/*
 * Checks the outbox's own guarantees. Enqueueing the same event for the same subscription adds
 * only one delivery. A daily report is stored all or nothing, frozen at its first success and
 * released one part at a time.
 */
using Shared.Notifications;

namespace ZALDEREL.Checklist.Tests;

public sealed class NotificationOutboxTests : NotificationTestKit
{
    [Fact]
    public void EnqueueIsIdempotentPerEventAndSubscription()
    {
        var subscription = Saved(Subscription(NotificationKind.TimedTaskDue));
        var first = Outbox.Enqueue(Event(), subscription.Id, Gate, Clock.Now);
        var again = Outbox.Enqueue(Event(), subscription.Id, Gate, Clock.Now);
        Assert.Equal((true, false, first.DeliveryId), (first.Added, again.Added, again.DeliveryId));
        Assert.Single(Outbox.List(Scope));
        // A different subscription makes the same event a new delivery.
        Assert.True(Outbox.Enqueue(Event(), Saved(Subscription(NotificationKind.TimedTaskDue)).Id, Gate, Clock.Now).Added);
    }

    [Fact]
    public void DailyReportIsFrozenWholeAndSentInOrder()
    {
        var subscription = Saved(Subscription(NotificationKind.DailySummary, new TimeOnly(12, 0)));
        NotificationEvent Part(int n, string text) => Event(DailyReportIdentity.PartKey(DayKey, n), NotificationKind.DailySummary) with { Text = text };
        // Parts 1 and 3 are not consecutive, so the call throws and stores neither deliveries nor
        // a frozen report.
        Assert.Throws<ArgumentException>(() => Outbox.FreezeAndEnqueueDailyReport([Part(1, "a"), Part(3, "c")], subscription.Id, Gate, Clock.Now));
        Assert.Empty(Outbox.List(Scope));
        Assert.Empty(Outbox.GetFrozenDailyReport(Scope, DayKey));
        var queued = Outbox.FreezeAndEnqueueDailyReport([Part(1, "a"), Part(2, "b")], subscription.Id, Gate, Clock.Now);
        Assert.All(queued, result => Assert.True(result.Added));
        // A later proposal gets the frozen set back.
        var replay = Outbox.FreezeAndEnqueueDailyReport([Part(1, "x")], subscription.Id, Gate, Clock.Now);
        Assert.Equal(queued.Select(r => r.DeliveryId), replay.Select(r => r.DeliveryId));
        Assert.Equal(["a", "b"], Outbox.GetFrozenDailyReport(Scope, DayKey).Select(e => e.Text));
        Assert.Equal("a", Outbox.Claim(Scope, Gate, Clock.Now)!.Event.Text);
        // The clock is at the 12:00 send time, yet part 2 cannot be claimed while part 1 is still
        // claimed, so the parts go out in order.
        Assert.Null(Outbox.Claim(Scope, Gate, Clock.Now));
    }
}
