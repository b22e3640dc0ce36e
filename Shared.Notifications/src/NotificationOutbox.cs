/*
 * Keeps notification subscriptions, queued deliveries, frozen event snapshots, rate-limit buckets
 * and an audit log in one SQLite file, and drives each delivery through a status machine. Every
 * public operation opens its own connection, and each write runs in one transaction that commits
 * all of its changes or none. Producers freeze events, then enqueue them against a saved
 * subscription. A sender calls Claim to take one due delivery under a lease, then passes that
 * claimed copy to Complete. Change and Audit are shared by these paths, so each status transition
 * writes one audit row in the same transaction.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Shared.Notifications;

/// <summary>Single-writer, transactional outbox with durable state machine and audit trail.</summary>
public sealed class NotificationOutbox
{
    private readonly string _connectionString;

    /// <summary>
    /// Creates the directory if needed, then checks the file marker and creates the schema if
    /// absent, so constructing it twice on the same path is harmless.
    /// </summary>
    public NotificationOutbox(string path)
    {
        // A relative path or a name without the dedicated suffix throws before any file is
        // touched.
        if (!Path.IsPathFullyQualified(path) || !path.EndsWith(".notifications.sqlite", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Use an absolute, dedicated *.notifications.sqlite path.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Pooling is off, so disposing a connection really closes the file, and commands default
        // to a five-second timeout.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false,
            DefaultTimeout = 5
        }.ToString();
        using var c = Open();
        using var tx = c.BeginTransaction();
        // Store-owned marker prevents adopting or mutating an unrelated SQLite file.
        int id = Convert.ToInt32(Scalar(c, tx, "PRAGMA application_id;"), CultureInfo.InvariantCulture);
        int tables = Convert.ToInt32(Scalar(c, tx, "SELECT count(*) FROM sqlite_master WHERE type='table';"), CultureInfo.InvariantCulture);
        // The file is accepted if it already carries this store's marker, or if it has no marker
        // and no tables (a new, empty file); an unmarked file that already has tables is rejected.
        if (id != ApplicationId && (id != 0 || tables != 0))
        {
            throw new InvalidOperationException("Refusing a database that is not a notification outbox.");
        }
        // The marker is set and the tables are created in the same transaction as the check above,
        // so a failure leaves the file unmarked.
        Execute(c, tx, $"""
PRAGMA application_id={ApplicationId};
CREATE TABLE IF NOT EXISTS subscriptions(scope TEXT NOT NULL,id TEXT NOT NULL,revision INTEGER NOT NULL,json TEXT NOT NULL,PRIMARY KEY(scope,id));
CREATE TABLE IF NOT EXISTS deliveries(
  id TEXT PRIMARY KEY,scope TEXT NOT NULL,subscription_id TEXT NOT NULL,revision INTEGER NOT NULL,
  event_json TEXT NOT NULL,subscription_json TEXT NOT NULL,status INTEGER NOT NULL,attempts INTEGER NOT NULL,
  next_ms INTEGER NOT NULL,expiry_ms INTEGER NOT NULL,lease_ms INTEGER,claim TEXT,code INTEGER NOT NULL,message_id TEXT);
CREATE INDEX IF NOT EXISTS ix_due ON deliveries(scope,status,next_ms);
CREATE TABLE IF NOT EXISTS audit(seq INTEGER PRIMARY KEY AUTOINCREMENT,delivery_id TEXT NOT NULL,at_ms INTEGER NOT NULL,status INTEGER NOT NULL,code INTEGER NOT NULL,attempts INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS frozen_events(id TEXT PRIMARY KEY,json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS frozen_daily_sets(id TEXT PRIMARY KEY,json TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS rate_buckets(id TEXT PRIMARY KEY,next_ms INTEGER NOT NULL);
""");
        tx.Commit();
    }

    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    /// <summary>
    /// Every SQL value goes through a named parameter; a null value is bound as database NULL.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection db, SqliteTransaction? tx, string sql, params (string name, object? value)[] args)
    {
        var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = sql;
        foreach (var (n, v) in args) c.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return c;
    }

    private static int Execute(SqliteConnection db, SqliteTransaction? tx, string sql, params (string name, object? value)[] args)
    {
        using var c = Command(db, tx, sql, args);
        return c.ExecuteNonQuery();
    }

    private static object? Scalar(SqliteConnection db, SqliteTransaction? tx, string sql, params (string name, object? value)[] args)
    {
        using var c = Command(db, tx, sql, args);
        return c.ExecuteScalar();
    }

    private const int ApplicationId = 0x4E4F5446; // NOTF

    private static long Ms(DateTimeOffset now) => now.ToUnixTimeMilliseconds();

    /// <summary>
    /// Appends one audit row; seq is AUTOINCREMENT, so ReadAudit can replay rows in the order they
    /// were written.
    /// </summary>
    private static void Audit(SqliteConnection db, SqliteTransaction tx, string id, DateTimeOffset now, DeliveryStatus status, DeliveryCode code, int attempts)
    {
        Execute(db, tx, "INSERT INTO audit(delivery_id,at_ms,status,code,attempts) VALUES($id,$at,$status,$code,$attempts);",
            ("$id", id), ("$at", Ms(now)), ("$status", (int)status), ("$code", (int)code), ("$attempts", attempts));
    }

    /// <summary>
    /// Freezes the event and returns the stored copy; the first write for an identity wins.
    /// </summary>
    public NotificationEvent FreezeEvent(NotificationEvent e)
    {
        e.Validate();
        // The identity covers only scope, source, source key and kind. A second call with the same
        // identity and different timestamps or body leaves the stored copy unchanged and returns
        // it.
        var eventId = Identity.Hash(e.Scope, e.Source, e.SourceKey, e.Kind);
        using var db = Open(); using var tx = db.BeginTransaction();
        // A replay uses the frozen occurrence timestamp, not the consumer's mutable clock path.
        var json = JsonSerializer.Serialize(e);
        // INSERT OR IGNORE followed by a read back means a repeated call returns the stored
        // snapshot, not the argument.
        Execute(db, tx, "INSERT OR IGNORE INTO frozen_events(id,json) VALUES($id,$json);", ("$id", eventId), ("$json", json));
        var frozen = (string)Scalar(db, tx, "SELECT json FROM frozen_events WHERE id=$id;", ("$id", eventId))!;
        tx.Commit();
        return JsonSerializer.Deserialize<NotificationEvent>(frozen)!;
    }

    /// <summary>
    /// Returns true when e equals a frozen single event with the same identity, or is a member of
    /// the frozen daily set for its base key; otherwise false.
    /// </summary>
    public bool MatchesFrozenEvent(NotificationEvent e)
    {
        using var db = Open();
        string? single = Scalar(db, null, "SELECT json FROM frozen_events WHERE id=$id;", ("$id", Identity.Hash(e.Scope, e.Source, e.SourceKey, e.Kind))) as string;
        // Once a single snapshot exists, the result depends only on it, and the daily set is not
        // consulted.
        if (single != null) return JsonSerializer.Deserialize<NotificationEvent>(single) == e;
        // A partial daily cycle stores only already-queued snapshot parts; the next complete
        // cycle freezes the whole enumerated set before returning any usable delivery.
        string? baseKey = DailyReportIdentity.BaseKey(e.SourceKey);
        // Only daily summaries with a parseable base key can fall back to the set lookup.
        if (e.Kind != NotificationKind.DailySummary || baseKey == null) return false;
        string? setJson = Scalar(db, null, "SELECT json FROM frozen_daily_sets WHERE id=$id;", ("$id", Identity.Hash(e.Scope, e.Source, baseKey, e.Kind))) as string;
        return setJson != null && JsonSerializer.Deserialize<NotificationEvent[]>(setJson)!.Contains(e);
    }

    /// <summary>Return a frozen producer snapshot without invoking consumer proposal code.</summary>
    public IReadOnlyList<NotificationEvent> GetFrozenDailyReport(NotificationScope scope, string baseKey)
    {
        scope.Validate();
        // Requests for any other product id, or a key that is not its own base key, get an empty
        // list instead of an error.
        if (scope.ProductId != "zalderel-checklist" || DailyReportIdentity.BaseKey(baseKey) != baseKey)
            return Array.Empty<NotificationEvent>();
        string id = Identity.Hash(scope, NotificationSource.ChecklistSnapshot, baseKey, NotificationKind.DailySummary);
        using var db = Open();
        string? setJson = Scalar(db, null, "SELECT json FROM frozen_daily_sets WHERE id=$id;", ("$id", id)) as string;
        // A complete frozen set takes priority over a single frozen part stored under the same
        // identity.
        if (setJson != null) return JsonSerializer.Deserialize<NotificationEvent[]>(setJson)!;
        // Interrupted cycles may have exactly one frozen part before the complete set exists.
        string? singleJson = Scalar(db, null, "SELECT json FROM frozen_events WHERE id=$id;", ("$id", id)) as string;
        return singleJson == null
            ? Array.Empty<NotificationEvent>()
            : new[] { JsonSerializer.Deserialize<NotificationEvent>(singleJson)! };
    }

    /// <summary>
    /// Freezes a daily report set and enqueues every part in one transaction; if the gate, the
    /// subscription or its kind rejects the request, nothing is frozen and an empty list is
    /// returned.
    /// </summary>
    public IReadOnlyList<EnqueueResult> FreezeAndEnqueueDailyReport(
        IReadOnlyList<NotificationEvent> proposed,
        Guid subscriptionId,
        NotificationProductGate gate,
        DateTimeOffset now)
    {
        ValidateDailySet(proposed);
        var first = proposed[0];
        if (!gate.Allows(first.Scope)) return Array.Empty<EnqueueResult>();
        using var db = Open(); using var tx = db.BeginTransaction();
        string? subJson = Scalar(db, tx, "SELECT json FROM subscriptions WHERE scope=$scope AND id=$id;",
            ("$scope", Identity.Scope(first.Scope)), ("$id", subscriptionId.ToString())) as string;
        var sub = subJson == null ? null : JsonSerializer.Deserialize<NotificationSubscription>(subJson);
        // These checks repeat EnqueueCore's subscription checks so that a rejected request returns
        // before any set is frozen.
        if (sub is null || !sub.Allows(now) || sub.Scope != first.Scope || sub.Policy.Kind != NotificationKind.DailySummary)
            return Array.Empty<EnqueueResult>();
        // The set identity comes from the first part, whose source key must be the base key, so
        // all cycles for the same day and scope resolve to the same row.
        string setId = Identity.Hash(first.Scope, first.Source, first.SourceKey, first.Kind);
        string? frozen = Scalar(db, tx, "SELECT json FROM frozen_daily_sets WHERE id=$id;", ("$id", setId)) as string;
        NotificationEvent[] set;
        // An already frozen set always wins over a new proposal, so a retried cycle re-enqueues
        // exactly the parts it had before.
        if (frozen != null) set = JsonSerializer.Deserialize<NotificationEvent[]>(frozen)!;
        else
        {
            string? resumable = Scalar(db, tx, "SELECT json FROM frozen_events WHERE id=$id;", ("$id", setId)) as string;
            // A single event already frozen under the set identity becomes a one-part set;
            // otherwise the proposed parts are copied and frozen.
            set = (resumable == null
                ? [.. proposed]
                : [JsonSerializer.Deserialize<NotificationEvent>(resumable)!]);
            ValidateDailySet(set);
            Execute(db, tx, "INSERT INTO frozen_daily_sets(id,json) VALUES($id,$json);", ("$id", setId), ("$json", JsonSerializer.Serialize(set)));
        }
        ValidateDailySet(set);
        if (set[0].Scope != first.Scope || set[0].SourceKey != first.SourceKey)
            throw new InvalidOperationException("Frozen report scope is invalid.");
        // Each part is enqueued with the same subscription and clock; EnqueueCore is idempotent
        // per part, so parts already queued are reported with created false.
        var results = set.Select(e => EnqueueCore(db, tx, e, subscriptionId, now)).ToArray();
        // Throwing before Commit rolls back the set freeze along with every enqueue, so a partial
        // report is never stored.
        if (results.Any(r => r.DeliveryId == null)) throw new InvalidOperationException("Daily report enqueue incomplete.");
        tx.Commit();
        return results;
    }

    /// <summary>
    /// Enforces 1 to 2048 parts that share scope, source, kind and all three timestamps, with part
    /// i keyed PartKey(base, i).
    /// </summary>
    private static void ValidateDailySet(IReadOnlyList<NotificationEvent> events)
    {
        if (events.Count is < 1 or > 2048) throw new ArgumentException("Invalid daily report size.");
        // Every part shares the wall-clock due time, so digit order is also send order.
        var first = events[0];
        // The first part's key must equal its own base key, and the loop also requires it to equal
        // PartKey(base, 1).
        if (first.Kind != NotificationKind.DailySummary || DailyReportIdentity.BaseKey(first.SourceKey) != first.SourceKey)
            throw new ArgumentException("Invalid daily report base identity.");
        for (int i = 0; i < events.Count; i++)
        {
            var e = events[i]; e.Validate();
            if (e.Scope != first.Scope || e.Source != first.Source || e.Kind != first.Kind ||
                e.OccurredAtUtc != first.OccurredAtUtc || e.ScheduledAtUtc != first.ScheduledAtUtc || e.ExpiresAtUtc != first.ExpiresAtUtc ||
                e.SourceKey != DailyReportIdentity.PartKey(first.SourceKey, i + 1))
                throw new ArgumentException("Daily report set is not contiguous and scoped.");
        }
    }

    /// <summary>
    /// Saves a subscription using optimistic revisions, and supersedes every delivery of it that
    /// has not been sent yet.
    /// </summary>
    public void SaveSubscription(NotificationSubscription subscription, DateTimeOffset now)
    {
        subscription.Validate();
        using var db = Open(); using var tx = db.BeginTransaction();
        string scope = Identity.Scope(subscription.Scope);
        object? existing = Scalar(db, tx, "SELECT revision FROM subscriptions WHERE scope=$scope AND id=$id;", ("$scope", scope), ("$id", subscription.Id.ToString()));
        // A new subscription must carry revision 1; an existing row at revision 3 accepts only
        // revision 4, so a stale writer gets a conflict and changes nothing.
        if (subscription.Revision != (existing == null ? 1 : Convert.ToInt32(existing) + 1)) throw new InvalidOperationException("Subscription revision conflict.");
        Execute(db, tx, """
INSERT INTO subscriptions VALUES($scope,$id,$revision,$json)
ON CONFLICT(scope,id) DO UPDATE SET revision=excluded.revision,json=excluded.json;
""", ("$scope", scope), ("$id", subscription.Id.ToString()), ("$revision", subscription.Revision), ("$json", JsonSerializer.Serialize(subscription)));
        // Pending and retry-scheduled deliveries hold a snapshot of the old subscription, so they
        // are disabled as Superseded; deliveries already sending are left alone.
        foreach (var old in List(db, tx, subscription.Scope)
            .Where(d => d.Subscription.Id == subscription.Id && d.Status is DeliveryStatus.Pending or DeliveryStatus.RetryScheduled))
            Change(db, tx, old, DeliveryStatus.Disabled, DeliveryCode.Superseded, now);
        tx.Commit();
    }

    public NotificationSubscription? GetSubscription(NotificationScope scope, Guid id)
    {
        using var db = Open();
        string? json = Scalar(db, null, "SELECT json FROM subscriptions WHERE scope=$scope AND id=$id;", ("$scope", Identity.Scope(scope)), ("$id", id.ToString())) as string;
        return json == null ? null : JsonSerializer.Deserialize<NotificationSubscription>(json);
    }

    /// <summary>
    /// A gate refusal returns Disabled with no delivery id and writes nothing to the database.
    /// </summary>
    public EnqueueResult Enqueue(NotificationEvent notification, Guid subscriptionId, NotificationProductGate gate, DateTimeOffset now)
    {
        notification.Validate();
        if (!gate.Allows(notification.Scope)) return new EnqueueResult(DeliveryStatus.Disabled, null, false);
        using var db = Open(); using var tx = db.BeginTransaction();
        var result = EnqueueCore(db, tx, notification, subscriptionId, now);
        tx.Commit();
        return result;
    }

    /// <summary>
    /// Creates at most one delivery per event identity and subscription; any rejection returns
    /// Disabled with a null id and no row.
    /// </summary>
    private static EnqueueResult EnqueueCore(SqliteConnection db, SqliteTransaction tx, NotificationEvent notification, Guid subscriptionId, DateTimeOffset now)
    {
        string? subJson = Scalar(db, tx, "SELECT json FROM subscriptions WHERE scope=$scope AND id=$id;", ("$scope", Identity.Scope(notification.Scope)), ("$id", subscriptionId.ToString())) as string;
        if (subJson == null) return new EnqueueResult(DeliveryStatus.Disabled, null, false);
        var sub = JsonSerializer.Deserialize<NotificationSubscription>(subJson)!;
        // The subscription must currently allow sending, belong to the event's scope and have a
        // policy of the same kind.
        if (!sub.Allows(now) || sub.Scope != notification.Scope || sub.Policy.Kind != notification.Kind)
            return new EnqueueResult(DeliveryStatus.Disabled, null, false);
        // Because the subscription id is in the hash, one event fans out to one delivery per
        // subscription, and a repeated enqueue hits the same row.
        string id = Identity.Hash(notification.Scope, notification.Source, notification.SourceKey, notification.Kind, subscriptionId);
        // The durable scheduled instant is resolved once and stores no regional offset.
        var scheduled = NotificationClock.OutsideQuiet(notification.ScheduledAtUtc > now ? notification.ScheduledAtUtc : now, sub);
        // The effective expiry is the earlier of the event's own expiry and occurrence plus the
        // policy window; for example, an event at 12:00 with 90 minutes and its own expiry at
        // 13:00 expires at 13:00.
        var expiry = new[] { notification.ExpiresAtUtc, notification.OccurredAtUtc.AddMinutes(sub.Policy.ExpiryMinutes) }.Min();
        // A delivery that could not start before it expires is still stored, as Disabled/Expired,
        // so that a repeated enqueue stays deduplicated and the audit records it.
        var status = scheduled >= expiry ? DeliveryStatus.Disabled : DeliveryStatus.Pending;
        var code = scheduled >= expiry ? DeliveryCode.Expired : DeliveryCode.Queued;
        // The stored event carries the effective expiry, and the subscription JSON is the snapshot
        // that Claim later evaluates; the insert reports 1 row only when the delivery is new.
        bool created = Execute(db, tx, """
INSERT OR IGNORE INTO deliveries VALUES($id,$scope,$sid,$rev,$event,$subscription,$status,0,$next,$expiry,NULL,NULL,$code,NULL);
""", ("$id", id), ("$scope", Identity.Scope(notification.Scope)), ("$sid", sub.Id.ToString()), ("$rev", sub.Revision),
            ("$event", JsonSerializer.Serialize(notification with { ExpiresAtUtc = expiry })), ("$subscription", subJson),
            ("$status", (int)status), ("$next", Ms(scheduled)), ("$expiry", Ms(expiry)), ("$code", (int)code)) == 1;
        // Only a new row is audited; for an existing row the result reports its current status and
        // created false.
        if (created) Audit(db, tx, id, now, status, code, 0);
        else status = (DeliveryStatus)Convert.ToInt32(Scalar(db, tx, "SELECT status FROM deliveries WHERE id=$id;", ("$id", id)), CultureInfo.InvariantCulture);
        return new EnqueueResult(status, id, created);
    }

    public IReadOnlyList<NotificationDelivery> List(NotificationScope scope) { scope.Validate(); using var db = Open(); return List(db, null, scope); }
    /// <summary>
    /// Rows are ordered by due time and then by id, and that order decides which due delivery Claim
    /// takes first.
    /// </summary>
    private static List<NotificationDelivery> List(SqliteConnection db, SqliteTransaction? tx, NotificationScope scope)
    {
        using var c = Command(db, tx, "SELECT id,event_json,subscription_json,status,attempts,next_ms,lease_ms,claim,code,message_id FROM deliveries WHERE scope=$scope ORDER BY next_ms,id;",
            ("$scope", Identity.Scope(scope)));
        using var r = c.ExecuteReader();
        var result = new List<NotificationDelivery>();
        while (r.Read())
            result.Add(new NotificationDelivery(r.GetString(0), JsonSerializer.Deserialize<NotificationEvent>(r.GetString(1))!,
                JsonSerializer.Deserialize<NotificationSubscription>(r.GetString(2))!, (DeliveryStatus)r.GetInt32(3), r.GetInt32(4),
                DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(5)), r.IsDBNull(6) ? null : DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(6)),
                r.IsDBNull(7) ? null : r.GetString(7), (DeliveryCode)r.GetInt32(8), r.IsDBNull(9) ? null : r.GetString(9)));
        return result;
    }

    public IReadOnlyList<DeliveryAudit> ReadAudit(NotificationScope scope)
    {
        scope.Validate();
        using var db = Open();
        // Joining on deliveries limits the audit to the scope's deliveries; audit rows for ids
        // with no delivery row are not returned.
        using var c = Command(db, null, """
SELECT a.delivery_id,a.at_ms,a.status,a.code,a.attempts FROM audit a
JOIN deliveries d ON d.id=a.delivery_id WHERE d.scope=$scope ORDER BY a.seq;
""", ("$scope", Identity.Scope(scope)));
        using var r = c.ExecuteReader();
        var result = new List<DeliveryAudit>();
        while (r.Read())
            result.Add(new DeliveryAudit(r.GetString(0), DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(1)),
                (DeliveryStatus)r.GetInt32(2), (DeliveryCode)r.GetInt32(3), r.GetInt32(4)));
        return result;
    }

    /// <summary>
    /// Walks the scope's deliveries in due order, applies housekeeping transitions along the way,
    /// and claims the first eligible one; returns null when none is eligible.
    /// </summary>
    public NotificationDelivery? Claim(NotificationScope scope, NotificationProductGate gate, DateTimeOffset now)
    {
        scope.Validate();
        using var db = Open(); using var tx = db.BeginTransaction();
        foreach (var d in List(db, tx, scope))
        {
            // A Sending row whose two-minute lease has passed becomes Unknown and is never
            // re-sent.
            if (d.Status == DeliveryStatus.Sending && d.LeaseUntilUtc <= now)
            {
                // Crash recovery treats an uncertain send as unknown and never duplicates it.
                Change(db, tx, d, DeliveryStatus.Unknown, DeliveryCode.Unknown, now);
                continue;
            }
            if (d.Status is not (DeliveryStatus.Pending or DeliveryStatus.RetryScheduled))
            {
                continue;
            }
            // The gate and the subscription snapshot are checked again at claim time; a refusal
            // disables the delivery for good instead of skipping it.
            if (!gate.Allows(scope) || !d.Subscription.Allows(now))
            {
                Change(db, tx, d, DeliveryStatus.Disabled, DeliveryCode.ProductDisabled, now);
                continue;
            }
            if (d.Event.ExpiresAtUtc <= now)
            {
                Change(db, tx, d, DeliveryStatus.Disabled, DeliveryCode.Expired, now);
                continue;
            }
            // Future rows stay untouched, so a delivery scheduled for 10:05 is simply skipped at
            // 10:00.
            if (d.NextAttemptUtc > now) continue;
            // Reports are emitted in enumeration order. A later part never overtakes an
            // earlier sibling that has not been sent yet.
            int part = DailyReportIdentity.PartNumber(d.Event.SourceKey);
            // A daily part above 1 waits while any earlier part of the same base key and
            // subscription is not yet Sent; a part that is disabled or failed therefore keeps its
            // later siblings waiting.
            if (d.Event.Kind == NotificationKind.DailySummary && part > 1 && List(db, tx, scope).Any(previous =>
                previous.Subscription.Id == d.Subscription.Id &&
                previous.Event.Kind == NotificationKind.DailySummary &&
                DailyReportIdentity.BaseKey(previous.Event.SourceKey) == DailyReportIdentity.BaseKey(d.Event.SourceKey) &&
                DailyReportIdentity.PartNumber(previous.Event.SourceKey) < part && previous.Status != DeliveryStatus.Sent))
                continue;
            // Re-evaluate quiet hours at the actual send instant as well as enqueue time.
            var quietUntil = NotificationClock.OutsideQuiet(now, d.Subscription);
            // When quiet hours would last past expiry the delivery expires now; otherwise it is
            // rescheduled to the first quiet-free instant.
            if (quietUntil > now)
            {
                if (quietUntil >= d.Event.ExpiresAtUtc) Change(db, tx, d, DeliveryStatus.Disabled, DeliveryCode.Expired, now);
                else Change(db, tx, d, DeliveryStatus.RetryScheduled, DeliveryCode.QuietHours, now, quietUntil);
                continue;
            }
            var sub = d.Subscription;
            // Two buckets apply: one shared by the channel credential within the organization, and
            // one per recipient nested under it; the later of their next-allowed times governs.
            string channelBucket = Identity.Hash(scope.ProductId, scope.OrganizationId, sub.Channel, sub.CredentialId);
            string recipientBucket = Identity.Hash(channelBucket, sub.RecipientKind, sub.RecipientId);
            long since = Math.Max(Bucket(db, tx, channelBucket), Bucket(db, tx, recipientBucket));
            // A missing bucket reads as 0, so the first send through a credential is never
            // throttled.
            if (since > Ms(now))
            {
                Change(db, tx, d, DeliveryStatus.RetryScheduled, DeliveryCode.Throttled, now, DateTimeOffset.FromUnixTimeMilliseconds(since));
                continue;
            }
            // A token is reserved only when ownership of this exact delivery is acquired.
            Reserve(db, tx, channelBucket, now.AddSeconds(1));
            // Telegram documents roughly 20/min and 30/s per group chat.
            Reserve(db, tx, recipientBucket, now.AddMilliseconds(sub.Channel == DeliveryChannel.Telegram ? 3_100 : 550));
            // A fresh claim id ties the later Complete call to this one lease; the attempt count
            // rises at claim time, not at completion.
            string claim = Guid.NewGuid().ToString("N");
            var claimed = d with
            {
                Status = DeliveryStatus.Sending,
                Attempts = d.Attempts + 1,
                ClaimId = claim,
                LeaseUntilUtc = now.AddMinutes(2)
            };
            Execute(db, tx, "UPDATE deliveries SET status=$status,attempts=$attempts,lease_ms=$lease,claim=$claim WHERE id=$id;",
                ("$status", (int)DeliveryStatus.Sending), ("$attempts", claimed.Attempts), ("$lease", Ms(claimed.LeaseUntilUtc!.Value)), ("$claim", claim), ("$id", d.Id));
            Audit(db, tx, d.Id, now, DeliveryStatus.Sending, DeliveryCode.Queued, claimed.Attempts);
            // Commit here keeps both the claim and any housekeeping changes made to earlier rows
            // in the loop.
            tx.Commit();
            return claimed;
        }
        // Committing with no claim still keeps the recoveries, expiries and reschedules made
        // during the walk.
        tx.Commit();
        return null;
    }

    /// <summary>
    /// Reads a bucket's next-allowed time in Unix milliseconds, or 0 when the bucket has no row.
    /// </summary>
    private static long Bucket(SqliteConnection db, SqliteTransaction tx, string id)
        => Convert.ToInt64(Scalar(db, tx, "SELECT next_ms FROM rate_buckets WHERE id=$id;", ("$id", id)) ?? 0L, CultureInfo.InvariantCulture);

    /// <summary>
    /// Upserts the bucket, and MAX keeps a later reservation from being pulled earlier; for
    /// example, 10:00:03 followed by 10:00:01 stays at 10:00:03.
    /// </summary>
    private static void Reserve(SqliteConnection db, SqliteTransaction tx, string id, DateTimeOffset next)
        => Execute(db, tx, "INSERT INTO rate_buckets VALUES($id,$next) ON CONFLICT(id) DO UPDATE SET next_ms=MAX(next_ms,excluded.next_ms);",
            ("$id", id), ("$next", Ms(next)));

    /// <summary>
    /// Applies a terminal or rescheduling transition, clears the lease and claim, and audits it;
    /// next_ms defaults to now when no retry time is given.
    /// </summary>
    private static void Change(SqliteConnection db, SqliteTransaction tx, NotificationDelivery d, DeliveryStatus status, DeliveryCode code, DateTimeOffset now, DateTimeOffset? next = null, string? message = null)
    {
        Execute(db, tx, "UPDATE deliveries SET status=$status,code=$code,next_ms=$next,lease_ms=NULL,claim=NULL,message_id=$message WHERE id=$id;",
            ("$status", (int)status), ("$code", (int)code), ("$next", Ms(next ?? now)), ("$message", message), ("$id", d.Id));
        // The audit records d.Attempts, so transitions after a claim log the count raised by
        // Claim.
        Audit(db, tx, d.Id, now, status, code, d.Attempts);
    }

    /// <summary>
    /// Returns false and writes nothing when the claim is stale, because the early return skips
    /// Commit.
    /// </summary>
    public bool Complete(NotificationDelivery claim, TransportResult result, DateTimeOffset now)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        var current = List(db, tx, claim.Event.Scope).SingleOrDefault(x => x.Id == claim.Id);
        // A lease that expired into Unknown, or a newer claim of the same row, makes this
        // completion stale.
        if (current is null || current.Status != DeliveryStatus.Sending || current.ClaimId != claim.ClaimId) return false;
        var status = result.Outcome switch
        {
            TransportOutcome.Sent => DeliveryStatus.Sent,
            TransportOutcome.Unknown => DeliveryStatus.Unknown,
            TransportOutcome.Disabled => DeliveryStatus.Disabled,
            TransportOutcome.Retryable => DeliveryStatus.RetryScheduled,
            _ => DeliveryStatus.Failed
        };
        var code = result.Code;
        DateTimeOffset? next = null;
        if (status == DeliveryStatus.RetryScheduled)
        {
            var policy = claim.Subscription.Policy;
            // Backoff doubles per attempt up to the cap; for example, a base of 10 seconds on
            // attempt 3 gives 10·2² = 40 seconds, capped at MaxRetrySeconds.
            var delay = TimeSpan.FromSeconds(Math.Min(policy.MaxRetrySeconds,
                policy.BaseRetrySeconds * Math.Pow(2, claim.Attempts - 1)));
            // A longer provider Retry-After wins; with 60 seconds advertised against a 40-second
            // backoff, the wait is 60 seconds.
            if (result.RetryAfter is { } advertised && advertised > delay) delay = advertised;
            next = now + delay;
            // Rate limiting pushes the whole channel credential's bucket to the retry time, so
            // sibling deliveries also wait.
            if (code == DeliveryCode.RateLimited)
            {
                var sub = claim.Subscription;
                Reserve(db, tx, Identity.Hash(sub.Scope.ProductId, sub.Scope.OrganizationId, sub.Channel, sub.CredentialId), next.Value);
            }
            // Retries must also preserve recipient preferences after provider Retry-After.
            next = NotificationClock.OutsideQuiet(next.Value, claim.Subscription);
            // Exhausted attempts are checked before expiry, so a delivery that is both exhausted
            // and expired is recorded as RetryExhausted.
            if (claim.Attempts >= policy.MaxAttempts) { status = DeliveryStatus.Failed; code = DeliveryCode.RetryExhausted; }
            else if (next >= claim.Event.ExpiresAtUtc) { status = DeliveryStatus.Disabled; code = DeliveryCode.Expired; }
        }
        // The stored next time includes quiet hours, and the provider message id is recorded for
        // every outcome.
        Change(db, tx, current, status, code, now, next, result.MessageId);
        tx.Commit();
        return true;
    }
}
