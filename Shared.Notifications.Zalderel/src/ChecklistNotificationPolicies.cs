/*
 * Turns a checklist snapshot into the notification events a subscription should get at this
 * moment. Evaluate throws if the snapshot's scope differs or its capture time is in the future or
 * over two minutes old. It returns nothing unless the product matches, the subscription allows now
 * and the snapshot's work date is today in the subscriber's zone. Each policy kind then builds
 * candidates, and the local Add helper keeps only those already due and not yet expired.
 */
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain.Enums;
namespace Shared.Notifications.Zalderel;
public sealed class ChecklistNotificationPolicies(TimeProvider clock)
{
    private sealed class ZoneClock(TimeProvider inner, TimeZoneInfo zone) : TimeProvider { public override DateTimeOffset GetUtcNow()=>inner.GetUtcNow(); public override TimeZoneInfo LocalTimeZone=>zone; }
    public IReadOnlyList<NotificationEvent> Evaluate(ScopedChecklistSnapshot snapshot,NotificationSubscription subscription,ChecklistNotificationSettings settings,bool splitDailyReport=true)
    {
        subscription.Validate();
        // A snapshot captured at 10:00:00 UTC passes until 10:02:00 and throws from 10:02:01 on.
        var now=clock.GetUtcNow(); if(snapshot.Scope!=subscription.Scope||snapshot.CapturedAtUtc>now||now-snapshot.CapturedAtUtc>TimeSpan.FromMinutes(2))throw new InvalidOperationException("Snapshot scope or freshness check failed.");
        if(snapshot.Scope.ProductId!="zalderel-checklist"||!subscription.Allows(now))return Array.Empty<NotificationEvent>();
        // The date is taken in the subscriber's zone, so 23:30 UTC in a UTC+3 zone counts as the
        // next day.
        var policy=subscription.Policy; var zone=TimeZoneInfo.FindSystemTimeZoneById(subscription.TimeZoneId); var local=DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now,zone).DateTime);
        if(snapshot.Checklist.WorkDate!=local)return Array.Empty<NotificationEvent>();
        var timedService=new TimedTaskStateService(new ZoneClock(clock,zone)); var events=new List<NotificationEvent>();
        void Add(string key,DateTimeOffset due,string text)
        {
            var expire=due.AddMinutes(policy.ExpiryMinutes);
            // An event is kept only in the window from due up to, but not including, due plus
            // ExpiryMinutes: with 30 minutes and due 18:00, 17:59 and 18:30 drop it and 18:29
            // keeps it.
            if(due>now||expire<=now)return;
            events.Add(new NotificationEvent(snapshot.Scope,NotificationSource.ChecklistSnapshot,key,policy.Kind,due,due,expire,text));
        }
        switch(policy.Kind)
        {
            case NotificationKind.TimedTaskDue:case NotificationKind.RequiredMeasurementMissing:
                // Climate measurement tasks join only for the measurement kind and only when
                // production info is present.
                foreach(var task in snapshot.Checklist.Tasks.Where(t=>settings.MandatoryTaskIds.Contains(t.Id)||snapshot.ProductionInfo!=null&&policy.Kind==NotificationKind.RequiredMeasurementMissing&&t.ExecutionType==TaskExecutionType.TemperatureHumidity))
                {
                    var state=timedService.GetState(task,snapshot.Checklist.WorkDate);
                    var due=state.DueAt; if(due is null)continue;
                    var measurement=policy.Kind==NotificationKind.RequiredMeasurementMissing;
                    // For the measurement kind only an unrecorded climate measurement counts as
                    // pending; otherwise an incomplete task does.
                    var pending=measurement?task.ExecutionType==TaskExecutionType.TemperatureHumidity&&task.RecordedAtUtc is null:!task.IsCompleted;
                    // The key carries the deadline's ticks, so a moved deadline yields a new key.
                    // Overdue events are scheduled one minute after the deadline, and measurement
                    // events at the deadline itself. A sync warning is appended when production
                    // info flags pending sync.
                    if(pending&&(measurement?now>=due.Value:state.Status==TimedTaskStatus.Overdue))Add($"task/{task.Id:N}/due/{due.Value.UtcTicks}",measurement?due.Value:due.Value.AddMinutes(1),$"ZALDEREL · {(measurement?"Нет подтверждения обязательного климатического замера":"Просрочена обязательная задача")}. Срок: {TimeZoneInfo.ConvertTime(due.Value,zone):dd.MM.yyyy HH:mm}."+(snapshot.ProductionInfo?.SyncMayBePending==true?" Данные торговой точки могут ожидать синхронизации.":""));
                }
                break;
            case NotificationKind.ImportantTasksIncomplete:
                // LocalSendTime is dereferenced with `!`, so this kind needs a send time. The
                // event appears once that local time is reached on the work date.
                var at=NotificationClock.AtLocal(local,policy.LocalSendTime!.Value,subscription.TimeZoneId);
                var pendingCount=snapshot.Checklist.Tasks.Count(t=>settings.ImportantTaskIds.Contains(t.Id)&&!t.IsCompleted);
                if(pendingCount>0)Add($"day/{local:yyyy-MM-dd}",at,$"ZALDEREL · К концу рабочего дня не выполнено важных задач: {pendingCount}.");
                break;
            case NotificationKind.DailySummary:
                var sendAt=NotificationClock.AtLocal(local,policy.LocalSendTime!.Value,subscription.TimeZoneId);
                var tasks=snapshot.Checklist.Tasks;
                var summary=snapshot.ProductionInfo==null?MetricReportFormatter.AppendToSummary($"ZALDEREL · Сводка за {local:dd.MM.yyyy}: выполнено {tasks.Count(t=>t.IsCompleted)} из {tasks.Count}.",snapshot):DailySummaryRenderer.Render(snapshot,timedService);
                // Each part gets a 1-based part key under the same day key and shares one send
                // time.
                IReadOnlyList<string> messages=splitDailyReport?MetricReportFormatter.SplitMessages(summary,4000):[summary];
                for(var messageIndex=0;messageIndex<messages.Count;messageIndex++)
                    Add(DailyReportIdentity.PartKey($"day/{local:yyyy-MM-dd}",messageIndex+1),sendAt,messages[messageIndex]);
                break;
            // These kinds produce no events here.
            case NotificationKind.BriefingReminder:case NotificationKind.OptionalCompletionReminder:
                break;
        }
        return events;
    }
}
