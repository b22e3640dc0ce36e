/*
 * Runs the notification dispatcher end to end against a fake HTTP handler that records each
 * request and returns a scripted status and body. Each test queues deliveries through Queue, sets
 * _answer, calls DispatchAsync, and then reads status, codes, attempts and the audit trail back
 * from the outbox. Secrets and source validation are stubbed, so only outbox state, the product
 * gate and the provider answer decide each outcome.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Shared.Notifications;

namespace ZALDEREL.Checklist.Tests;

public sealed class NotificationDispatchTests : NotificationTestKit
{
    private readonly List<(HttpRequestMessage Request, string Body)> _requests = [];
    /// <summary>
    /// This is the status and JSON body every fake call returns. The default is a provider success
    /// with message id 42, and tests overwrite it before dispatching.
    /// </summary>
    private (int Status, string Body) _answer = (200, """{"ok":true,"result":{"message_id":42}}""");

    private sealed class Handler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => answer(request);
    }

    private sealed class Secrets : INotificationSecretStore
    {
        public Task<string?> ReadAsync(NotificationScope scope, DeliveryChannel channel, string credentialId, CancellationToken cancellationToken) =>
            Task.FromResult<string?>(channel == DeliveryChannel.Telegram ? "123:abc-DEF" : "max-token_1");
    }

    private sealed class Current : INotificationSourceValidator
    {
        /// <summary>
        /// The validator always reports the source as current, so expired and superseded outcomes
        /// in these tests come from the outbox.
        /// </summary>
        public Task<bool> IsCurrentAsync(NotificationEvent notification, NotificationSubscription subscription, CancellationToken cancellationToken) => Task.FromResult(true);
    }

    private async Task<bool> DispatchAsync()
    {
        var handler = new Handler(async request =>
        {
            // The body is read inside the handler so it is still available to the assertions after
            // the send returns.
            _requests.Add((request, await request.Content!.ReadAsStringAsync()));
            return new HttpResponseMessage((HttpStatusCode)_answer.Status) { Content = new StringContent(_answer.Body, Encoding.UTF8, "application/json") };
        });
        // New adapters are built for each dispatch and disposed when it ends. Both share the one
        // handler, and the request goes to whichever adapter matches the subscription's channel.
        using var telegram = new TelegramAdapter(Gate, new Secrets(), Clock, handler);
        using var max = new MaxAdapter(Gate, new Secrets(), Clock, handler);
        // The tests expect true after a successful send and false when nothing is sent.
        return await new NotificationDispatcher(Outbox, Gate, new Current(), [telegram, max], Clock).DispatchOneAsync(Scope);
    }

    private NotificationDelivery Queue(NotificationSubscription subscription, string key = "task/1")
    {
        // The subscription is saved first, then the event is enqueued at the current clock time,
        // and the delivery is looked up again by its source key.
        Outbox.Enqueue(Event(key), Saved(subscription).Id, Gate, Clock.Now);
        return Outbox.List(Scope).Single(d => d.Event.SourceKey == key);
    }

    /// <summary>
    /// Telegram carries the token in the URL path and sends no Authorization header. The Max
    /// adapter sends the token as the Authorization header and puts recipient 100500 in the query
    /// string. Each provider reports the message id in its own JSON shape.
    /// </summary>
    [Theory]
    [InlineData(DeliveryChannel.Telegram, """{"ok":true,"result":{"message_id":42}}""", "42", "https://api.telegram.org/bot123:abc-DEF/sendMessage", null)]
    [InlineData(DeliveryChannel.Max, """{"message":{"body":{"mid":"mid.42"}}}""", "mid.42", "https://platform-api2.max.ru/messages?user_id=100500&disable_link_preview=true", "max-token_1")]
    public async Task SentMessageIsDeliveredWithItsIdAndAudited(DeliveryChannel channel, string answer, string messageId, string url, string? authorization)
    {
        _answer = (200, answer);
        Queue(Subscription(NotificationKind.TimedTaskDue, channel: channel));
        Assert.True(await DispatchAsync());
        var delivery = Outbox.List(Scope).Single();
        Assert.Equal((DeliveryStatus.Sent, DeliveryCode.Delivered, messageId), (delivery.Status, delivery.Code, delivery.ProviderMessageId));
        var (request, body) = Assert.Single(_requests);
        Assert.Equal(url, request.RequestUri!.AbsoluteUri);
        Assert.Equal(authorization, request.Headers.Authorization?.ToString());
        Assert.Contains("ZALDEREL · <тест>", JsonDocument.Parse(body).RootElement.GetProperty("text").GetString());
        // Attempts rise to 1 when the delivery is claimed for sending, and the final Sent row
        // keeps that count.
        Assert.Equal(
            [(DeliveryStatus.Pending, DeliveryCode.Queued, 0), (DeliveryStatus.Sending, DeliveryCode.Queued, 1), (DeliveryStatus.Sent, DeliveryCode.Delivered, 1)],
            Outbox.ReadAudit(Scope).Select(a => (a.Status, a.Code, a.Attempts)));
    }

    [Fact]
    public async Task RateLimitIsRetriedAfterTheProviderDelayAndRejectionFails()
    {
        // A 429 with retry_after 600 schedules the retry exactly 600 seconds after the current
        // clock time.
        _answer = (429, """{"ok":false,"error_code":429,"parameters":{"retry_after":600}}""");
        Queue(Subscription(NotificationKind.TimedTaskDue));
        await DispatchAsync();
        var delivery = Outbox.List(Scope).Single();
        Assert.Equal((DeliveryStatus.RetryScheduled, DeliveryCode.RateLimited, Clock.Now.AddSeconds(600)), (delivery.Status, delivery.Code, delivery.NextAttemptUtc));

        // Moving the clock by exactly the delay makes the delivery due again. The second dispatch
        // is attempt 2, and a 400 rejection ends it as Failed instead of rescheduling it.
        Clock.Now = Clock.Now.AddSeconds(600);
        _answer = (400, """{"ok":false,"error_code":400,"description":"Bad Request: chat not found"}""");
        await DispatchAsync();
        delivery = Outbox.List(Scope).Single();
        Assert.Equal((DeliveryStatus.Failed, DeliveryCode.ProviderRejected, 2), (delivery.Status, delivery.Code, delivery.Attempts));
    }

    [Fact]
    public async Task ExpiredAndSupersededDeliveriesAreNotSent()
    {
        var superseded = Subscription(NotificationKind.TimedTaskDue);
        Queue(Subscription(NotificationKind.TimedTaskDue), "task/expired");
        Queue(superseded, "task/superseded");
        // Saving revision 2 after queuing leaves this delivery tied to an older revision of the
        // subscription, which makes it superseded.
        Outbox.SaveSubscription(superseded with { Revision = 2 }, Clock.Now);
        // Events expire 60 minutes after creation, so reaching exactly that instant already counts
        // as expired.
        Clock.Now = Clock.Now.AddMinutes(60);
        Assert.False(await DispatchAsync());
        Assert.Equal([DeliveryCode.Expired, DeliveryCode.Superseded], Outbox.List(Scope).OrderBy(d => d.Event.SourceKey).Select(d => d.Code));
        Assert.All(Outbox.List(Scope), d => Assert.Equal(DeliveryStatus.Disabled, d.Status));
        Assert.Empty(_requests);
    }

    [Fact]
    public async Task ProductGateOffSendsNothing()
    {
        var subscription = Subscription(NotificationKind.TimedTaskDue);
        Queue(subscription);
        // With the gate off, a new enqueue is refused outright with no delivery id, and the
        // delivery already queued is disabled with ProductDisabled instead of being sent.
        Gate.ZalderelEnabled = false;
        var refused = Outbox.Enqueue(Event("task/2"), subscription.Id, Gate, Clock.Now);
        Assert.Equal((DeliveryStatus.Disabled, (string?)null), (refused.Status, refused.DeliveryId));
        Assert.False(await DispatchAsync());
        Assert.Equal((DeliveryStatus.Disabled, DeliveryCode.ProductDisabled), Outbox.List(Scope).Select(d => (d.Status, d.Code)).Single());
        Assert.Empty(_requests);
    }
}
