/*
 * Registers the client notification status and, for one product id, a pilot that turns a store
 * snapshot into queued notifications when CollectAsync is called. CollectAsync reads the snapshot
 * for the subscription's scope and business day, evaluates the checklist policies, and enqueues
 * the events into the caller's outbox, returning how many were actually added.
 */
using Microsoft.Extensions.DependencyInjection;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Contracts.Sync;
using ZALDEREL.Checklist.Domain;
using Shared.Notifications;
using Shared.Notifications.Zalderel;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed record ClientNotificationStatus(string ProductId, string State);

public static class ClientNotificationFoundation
{
    // На клиентской стороне нет фонового опроса и не создаётся подписка по замыслу.
    public static IServiceCollection AddClientNotificationFoundation(
        this IServiceCollection services, string productId)
    {
        // Status is always registered. Only the exact id zalderel-checklist gets GATED_EXTERNAL
        // and the pilot; other ids read Disabled.
        services.AddSingleton(new ClientNotificationStatus(
            productId,
            productId == "zalderel-checklist" ? "GATED_EXTERNAL" : "Disabled"));
        // The pilot is registered under the same condition as the GATED_EXTERNAL state, so it
        // cannot be resolved for any other id.
        if (productId == "zalderel-checklist")
            services.AddSingleton<ZalderelNotificationPilot>();
        return services;
    }
}

public sealed class ZalderelNotificationPilot(
    IOnlineSessionContext sessions,
    IStoreBootstrapGateway gateway,
    TimeProvider clock)
{
    public async Task<int> CollectAsync(
        NotificationOutbox outbox,
        NotificationSubscription subscription,
        ChecklistNotificationSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Registration used the productId argument, so the running profile is checked here again;
        // any other profile returns 0 before the subscription is touched.
        if (ProductProfiles.Current.Id != "zalderel-checklist") return 0;
        subscription.Validate();
        // A subscription that does not allow sending at the current time yields 0 without reading
        // a snapshot.
        if (!subscription.Allows(clock.GetUtcNow())) return 0;
        var snapshots = new AuthorizedBootstrapSnapshotSource(
            ProductProfiles.Current.Id, sessions, gateway, clock, subscription.TimeZoneId);
        // The business day is the calendar date in the subscription's zone, so 22:30 UTC in a
        // UTC+3 zone already counts as the next day; an unknown zone id makes
        // FindSystemTimeZoneById throw TimeZoneNotFoundException.
        var businessDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
            clock.GetUtcNow(), TimeZoneInfo.FindSystemTimeZoneById(subscription.TimeZoneId)).DateTime);
        var snapshot = await snapshots.ReadAsync(subscription.Scope, businessDay, cancellationToken);
        var policy = new ChecklistNotificationPolicies(clock);
        var events = policy.Evaluate(snapshot, subscription, settings, true);
        var gate = new NotificationProductGate { ZalderelEnabled = true };
        // Only events whose Enqueue reports Added are counted, so events the outbox does not add
        // are left out of the result.
        return events.Count(e => outbox.Enqueue(e, subscription.Id, gate, clock.GetUtcNow()).Added);
    }
}
