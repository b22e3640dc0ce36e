/*
 * Computes send times that respect a subscriber's time zone and quiet hours, and dispatches one
 * claimed outbox delivery per call. DispatchOneAsync claims a delivery, checks with the source
 * under a 20-second guard inside a 45-second overall limit, and rechecks the gate, the
 * subscription and expiry. It then sends through the adapter for the subscription's channel and
 * records the outcome back in the outbox. Identity builds stable keys by hashing JSON-serialized
 * values.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
namespace Shared.Notifications;
public sealed record TransportResult(TransportOutcome Outcome,DeliveryCode Code,string? MessageId=null,TimeSpan? RetryAfter=null);
/// <summary>
/// Hash serializes the arguments as one JSON array, hashes its UTF-8 bytes with SHA-256 and returns
/// uppercase hex, so equal scope ids always give the same key.
/// </summary>
internal static class Identity{internal static string Hash(params object[]v)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(v))));internal static string Scope(NotificationScope s)=>Hash(s.ProductId,s.OrganizationId,s.StoreLocationId);}
public static class NotificationClock
{
    /// <summary>
    /// A time inside a clock-change gap moves forward a minute at a time, giving up after 180
    /// steps; for example, 02:30 in a one-hour gap from 02:00 becomes 03:00. An ambiguous time
    /// takes the smaller offset, which is the later UTC instant.
    /// </summary>
    public static DateTimeOffset AtLocal(DateOnly day,TimeOnly time,string zoneId){var zone=TimeZoneInfo.FindSystemTimeZoneById(zoneId);var local=DateTime.SpecifyKind(day.ToDateTime(time),DateTimeKind.Unspecified);for(var i=0;zone.IsInvalidTime(local);i++){if(i==180)throw new ArgumentException("Unsupported time zone gap.");local=local.AddMinutes(1);}var offset=zone.IsAmbiguousTime(local)?zone.GetAmbiguousTimeOffsets(local).Min():zone.GetUtcOffset(local);return new DateTimeOffset(local,offset).ToUniversalTime();}
    /// <summary>
    /// A window with Start before End lies within one day; otherwise it wraps midnight. With quiet
    /// hours 22:00–07:00, 23:00 maps to 07:00 the next day, and 06:00 maps to 07:00 the same day.
    /// </summary>
    public static DateTimeOffset OutsideQuiet(DateTimeOffset instant,NotificationSubscription subscription){var q=subscription.Policy.Quiet;if(q is null)return instant;var local=TimeZoneInfo.ConvertTime(instant,TimeZoneInfo.FindSystemTimeZoneById(subscription.TimeZoneId));var now=TimeOnly.FromDateTime(local.DateTime);var inside=q.Start<q.End?now>=q.Start&&now<q.End:now>=q.Start||now<q.End;if(!inside)return instant;var day=DateOnly.FromDateTime(local.DateTime);if(q.Start>q.End&&now>=q.Start)day=day.AddDays(1);return AtLocal(day,q.End,subscription.TimeZoneId);}
}
public sealed class NotificationDispatcher(NotificationOutbox outbox,NotificationProductGate gate,INotificationSourceValidator source,IEnumerable<INotificationAdapter>adapters,TimeProvider timeProvider)
{
    /// <summary>
    /// ToDictionary throws if two adapters report the same channel.
    /// </summary>
    private readonly IReadOnlyDictionary<DeliveryChannel,INotificationAdapter>_adapters=adapters.ToDictionary(x=>x.Channel);
    public async Task<bool> DispatchOneAsync(NotificationScope scope,CancellationToken cancellationToken=default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Null means nothing could be claimed, so false tells the caller to stop.
        var d=outbox.Claim(scope,gate,timeProvider.GetUtcNow());if(d is null)return false;
        TransportResult result;
        try
        {
            using var operationTimeout=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            operationTimeout.CancelAfter(TimeSpan.FromSeconds(45));
            // The guard token is linked to the operation token, so the source check also stops
            // when the 45-second limit or the caller's token fires.
            using var guardTimeout=CancellationTokenSource.CreateLinkedTokenSource(operationTimeout.Token);
            guardTimeout.CancelAfter(TimeSpan.FromSeconds(20));
            bool current;
            // WaitAsync ends the wait even if the validator ignores the token. Any failure here is
            // recorded as retryable, and true is returned because the claim was used.
            try{current=await source.IsCurrentAsync(d.Event,d.Subscription,guardTimeout.Token).WaitAsync(guardTimeout.Token);}catch{
                outbox.Complete(d,new(TransportOutcome.Retryable,DeliveryCode.SourceUnavailable),timeProvider.GetUtcNow());
                return true;
            }
            var currentSubscription=outbox.GetSubscription(scope,d.Subscription.Id);
            // The checks run in a fixed order: superseded first, then expired, then source closed.
            if(!gate.Allows(scope)||currentSubscription!=d.Subscription||!d.Subscription.Allows(timeProvider.GetUtcNow()))result=new(TransportOutcome.Disabled,DeliveryCode.Superseded);
            else if(d.Event.ExpiresAtUtc<=timeProvider.GetUtcNow())result=new(TransportOutcome.Disabled,DeliveryCode.Expired);
            else if(!current)result=new(TransportOutcome.Disabled,DeliveryCode.SourceClosed);
            else if(!_adapters.TryGetValue(d.Subscription.Channel,out var adapter))result=new(TransportOutcome.Rejected,DeliveryCode.Invalid);
            else result=await adapter.SendAsync(d.Event,d.Subscription,operationTimeout.Token).WaitAsync(operationTimeout.Token);
        }
        catch(OperationCanceledException){result=new(TransportOutcome.Unknown,DeliveryCode.Ambiguous);}
        catch{result=new(TransportOutcome.Unknown,DeliveryCode.Ambiguous);}
        outbox.Complete(d,result,timeProvider.GetUtcNow());
        return true;
    }
}
