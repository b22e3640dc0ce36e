/*
 * Sends notification events through the Telegram or Max bot APIs and keeps their bot tokens
 * encrypted on disk. A caller passes a NotificationEvent and a NotificationSubscription to
 * SendAsync on a TelegramAdapter or MaxAdapter. The shared MessengerAdapter checks the
 * NotificationProductGate, scope, kind, channel, expiry and quiet hours, reads the token from an
 * INotificationSecretStore, posts the message, and maps the HTTP status and JSON body to a
 * TransportResult. The gate is a mutable flag that is checked on entry and again just before the
 * request leaves. DailyReportIdentity builds and parses the keys that name a day's report and its
 * numbered parts.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Shared.Notifications;

/// <summary>
/// Part 1 is keyed as "day/" plus a yyyy-MM-dd date, 14 characters in all. Parts 2 through 2048 use
/// that base plus "/part/N".
/// </summary>
public static class DailyReportIdentity
{
    /// <summary>
    /// Only a bare base key passes, because that is the one case where BaseKey returns its input
    /// unchanged; a part key is stripped to its base and fails. Part 1 is the base key itself, so
    /// there is one key per part. Example: part 7 gives base + "/part/7", while part 0 or 2049
    /// throws.
    /// </summary>
    public static string PartKey(string baseKey, int part)
    {
        if (BaseKey(baseKey) != baseKey || part is < 1 or > 2048) throw new ArgumentException("Invalid daily report identity.");
        return part == 1 ? baseKey : baseKey + "/part/" + part.ToString(CultureInfo.InvariantCulture);
    }

    public static string? BaseKey(string key)
    {
        // The ten characters after "day/" must parse as a real date in exact yyyy-MM-dd form. A
        // key shorter than 14 characters or with another prefix returns null.
        if (key.Length < 14 || !key.StartsWith("day/", StringComparison.Ordinal)
            || !DateOnly.TryParseExact(key[4..14], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                       DateTimeStyles.None, out _)) return null;
        if (key.Length == 14) return key;
        // Past the base, only "/part/" followed by at least one character is allowed; the number
        // starts at index 20.
        if (key.Length < 21 || !key[14..].StartsWith("/part/", StringComparison.Ordinal)) return null;
        string suffix = key[20..];
        // NumberStyles.None rejects signs and blanks, and the round-trip comparison rejects
        // leading zeros. So "/part/07" and "/part/+7" return null, while "/part/7" returns the
        // base. "/part/1" is also rejected, because part 1 must be the bare base key.
        return int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out int part)
               && part is >= 2 and <= 2048 && suffix == part.ToString(CultureInfo.InvariantCulture)
                   ? key[..14] : null;
    }

    /// <summary>
    /// Returns 0 for any key BaseKey rejects and 1 for a bare base. Otherwise BaseKey has already
    /// proven the suffix to be a canonical number from 2 to 2048, so the Parse cannot fail.
    /// </summary>
    public static int PartNumber(string key) =>
        BaseKey(key) is null ? 0 : key.Length == 14 ? 1
        : int.Parse(key[20..], CultureInfo.InvariantCulture);
}


/// <summary>
/// Keeps one secret per scope, channel and credential id as a DPAPI-encrypted file under an
/// absolute directory, bound to the current Windows user.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiNotificationSecretStore : INotificationSecretStore
{
    private readonly string _directory;
    public DpapiNotificationSecretStore(string directory)
    {
        if (!Path.IsPathFullyQualified(directory)) throw new ArgumentException("Absolute secret directory required.");
        _directory = directory;
    }

    /// <summary>
    /// The hashed tuple is both the file name and the DPAPI entropy, so a file renamed to another
    /// credential's name fails to decrypt.
    /// </summary>
    private static string Key(NotificationScope scope, DeliveryChannel channel, string credentialId) =>
        Identity.Hash(new object[] { "notifications-v1", scope, channel, credentialId });

    public void Put(NotificationScope scope, DeliveryChannel channel, string credentialId, string secret)
    {
        // Validate accepts both known products, but only Zalderel credentials may be written; any
        // other product throws before the disk is touched.
        scope.Validate();
        if (scope.ProductId != "zalderel-checklist") throw new InvalidOperationException("Mirinor credentials are forbidden in this candidate.");
        // Walks from the directory up to the root and refuses to continue if any existing ancestor
        // is a reparse point, such as a symbolic link or junction.
        for (string path = Path.GetFullPath(_directory); !string.IsNullOrEmpty(path); path = Path.GetDirectoryName(path)!)
            if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException("Secret directory links forbidden.");
        DirectoryInfo directory = Directory.CreateDirectory(_directory);
        SecurityIdentifier owner = WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("Windows identity unavailable.");
        // The ACL stops inheritance without copying the inherited rules, and grants full control
        // only to the current user, passed down to files and subfolders. It is re-applied on every
        // Put.
        DirectorySecurity acl = new();
        acl.SetAccessRuleProtection(true, false);
        acl.SetOwner(owner);
        acl.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl,
                                                   InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                                                   PropagationFlags.None, AccessControlType.Allow));
        directory.SetAccessControl(acl);
        string id = Key(scope, channel, credentialId);
        // This UTF-8 copy of the secret is zeroed in the outer finally, whether encryption and
        // writing succeed or throw.
        byte[] bytes = Encoding.UTF8.GetBytes(secret);
        try
        {
            byte[] encrypted = ProtectedData.Protect(bytes, Encoding.UTF8.GetBytes(id), DataProtectionScope.CurrentUser);
            string path = Path.Combine(_directory, id + ".dpapi");
            // Writing to a uniquely named temp file and then moving it over the target means
            // readers see either the old ciphertext or the new one, never a partial file.
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllBytes(temp, encrypted);
            FileSecurity fileAcl = new();
            fileAcl.SetAccessRuleProtection(true, false);
            fileAcl.SetOwner(owner);
            fileAcl.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl, AccessControlType.Allow));
            try
            {
                new FileInfo(temp).SetAccessControl(fileAcl);
                // The target is checked for being a link just before it is replaced. A temp file
                // left behind by a failed ACL set, check or move is deleted in the finally.
                if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException("Secret file links forbidden.");
                File.Move(temp, path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task.
    /// </summary>
    public Task<string?> ReadAsync(NotificationScope scope, DeliveryChannel channel, string credentialId,
                                   CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Non-Zalderel products and absent files both read as null, which SendAsync reports as
        // SecretMissing.
        if (scope.ProductId != "zalderel-checklist") return Task.FromResult<string?>(null);
        string id = Key(scope, channel, credentialId);
        string path = Path.Combine(_directory, id + ".dpapi");
        if (!File.Exists(path)) return Task.FromResult<string?>(null);
        // Unprotect throws if the file was altered, or was encrypted by another user or under
        // another id. SendAsync reaches this before its request starts, so its catch reports
        // Retryable/Unavailable. The decrypted bytes are zeroed once the string is built.
        byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(path), Encoding.UTF8.GetBytes(id), DataProtectionScope.CurrentUser);
        try { return Task.FromResult<string?>(Encoding.UTF8.GetString(data)); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }
}
/// <summary>
/// Sends through the Telegram Bot API, adding HTML formatting only to recognised daily summaries.
/// </summary>
public sealed class TelegramAdapter : MessengerAdapter
{
    /// <summary>
    /// Builds the sendMessage body. Only a DailySummary whose first line is the exact report title
    /// gets parse_mode HTML. Every other text is sent with no parse mode, so Telegram shows it
    /// literally. Link previews are turned off in both forms.
    /// </summary>
    internal static HttpContent CreateContent(long recipient, NotificationEvent notification)
    {
        if (notification.Kind == NotificationKind.DailySummary
            && notification.Text.StartsWith("ZALDEREL — итог дня\n", StringComparison.Ordinal))
        {
            string[] lines = notification.Text.Split('\n');
            // Every line is HTML-encoded first, so report text cannot add markup; only the lines
            // replaced below carry tags.
            string[] html = lines.Select(WebUtility.HtmlEncode).ToArray();
            html[0] = "<b><u>ZALDEREL — итог дня</u></b>";
            if (lines.Length > 3 && lines[2].Length == 0 && lines[3] == "Задачи:") html[3] = "<b>Задачи:</b>";
            if (lines.Length > 3 && lines[2].Length == 0 && lines[3] == "✅ ЗАДАЧИ")
            {
                string[] headings = ["✅ ЗАДАЧИ", "🌡 ТЕМПЕРАТУРА И ВЛАЖНОСТЬ", "💰 ПРОДАЖИ",
                    "📈 ПРИБЫЛЬНОСТЬ", "📅 ТЕКУЩИЙ МЕСЯЦ", "🏪 МАГАЗИН ZALDEREL",
                    "🎓 ШКОЛА НОТА ПЛЮС", "📊 ИТОГО ПО БИЗНЕСУ", "📦 ТОВАРНЫЕ ОСТАТКИ",
                    "🎸 ОСНОВНОЙ ТОВАР"];
                for (int i = 3; i < lines.Length; i++)
                {
                    // A line is bolded only when it exactly equals one of the fixed headings and
                    // follows a blank line. Since i starts at 3, lines[i - 1] always exists.
                    if (headings.Contains(lines[i], StringComparer.Ordinal) && lines[i - 1].Length == 0)
                        html[i] = "<b>" + WebUtility.HtmlEncode(lines[i]) + "</b>";
                    // Matches a known money label, a colon, and an amount. The amount has an
                    // optional minus, digit groups split by plain, no-break or narrow no-break
                    // spaces, a comma, two decimals, and the ruble sign. For "Выручка: 12 345,00
                    // ₽" the output is the encoded label, ": " and the amount wrapped in bold
                    // tags.
                    Match money = Regex.Match(lines[i], @"^(Общая выручка|Общая себестоимость|Общая валовая прибыль|Выручка|Валовая прибыль|Себестоимость запасов|Розничная стоимость \(оценка\)): (-?[\d \u00a0\u202f]+,\d{2} ₽)$");
                    if (money.Success) html[i] = WebUtility.HtmlEncode(money.Groups[1].Value) + ": <b>" + WebUtility.HtmlEncode(money.Groups[2].Value) + "</b>";
                }
            }
            return JsonContent.Create(new { chat_id = recipient, text = string.Join("\n", html), parse_mode = "HTML", link_preview_options = new { is_disabled = true } });
        }
        return JsonContent.Create(new { chat_id = recipient, text = notification.Text, link_preview_options = new { is_disabled = true } });
    }
    public TelegramAdapter(NotificationProductGate gate, INotificationSecretStore secrets, TimeProvider? clock = null)
        : base(DeliveryChannel.Telegram, gate, secrets, clock ?? TimeProvider.System) { }

    /// <summary>
    /// Takes an injected HttpMessageHandler and endpoint; the base constructor accepts only a
    /// loopback HTTP endpoint.
    /// </summary>
    internal TelegramAdapter(NotificationProductGate gate, INotificationSecretStore secrets, TimeProvider clock,
                             HttpMessageHandler handler, Uri? mockEndpoint = null)
        : base(DeliveryChannel.Telegram, gate, secrets, clock, handler, mockEndpoint) { }
}

/// <summary>
/// All behaviour comes from MessengerAdapter, using the Max channel.
/// </summary>
public sealed class MaxAdapter : MessengerAdapter
{
    public MaxAdapter(NotificationProductGate gate, INotificationSecretStore secrets, TimeProvider? clock = null)
        : base(DeliveryChannel.Max, gate, secrets, clock ?? TimeProvider.System) { }

    internal MaxAdapter(NotificationProductGate gate, INotificationSecretStore secrets, TimeProvider clock,
                        HttpMessageHandler handler, Uri? mockEndpoint = null)
        : base(DeliveryChannel.Max, gate, secrets, clock, handler, mockEndpoint) { }
}

/// <summary>Messenger adapter. The adapter, not callers, enforces Zalderel and subscriber policy.</summary>
public abstract class MessengerAdapter : INotificationAdapter, IDisposable
{
    /// <summary>
    /// All fields are set once in the constructor, and the adapter owns _http.
    /// </summary>
    private readonly NotificationProductGate _gate;
    private readonly INotificationSecretStore _secrets;
    private readonly TimeProvider _clock;
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    public DeliveryChannel Channel { get; }

    private protected MessengerAdapter(DeliveryChannel channel, NotificationProductGate gate,
                                       INotificationSecretStore secrets, TimeProvider clock,
                                       HttpMessageHandler? handler = null, Uri? mockEndpoint = null)
    {
        // An injected endpoint must be plain HTTP on a loopback address, so it can only reach the
        // local machine.
        if (mockEndpoint is not null && (!mockEndpoint.IsLoopback || mockEndpoint.Scheme != Uri.UriSchemeHttp))
            throw new ArgumentException("Mock endpoint must be HTTP loopback.");
        Channel = channel; _gate = gate; _secrets = secrets; _clock = clock;
        _endpoint = mockEndpoint ?? new(channel == DeliveryChannel.Telegram ? "https://api.telegram.org/" : "https://platform-api2.max.ru/");
        // Redirects are not followed, so a 3xx reaches the status mapping as a rejection. Cookies
        // are off, and connecting is limited to 5 seconds.
        HttpMessageHandler verifiedHandler = handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
            UseCookies = false
        };
        // The whole request is capped at 15 seconds and the buffered response at 64 KiB. Exceeding
        // either throws after started is set, which gives an Ambiguous result.
        _http = new(verifiedHandler)
        {
            Timeout = TimeSpan.FromSeconds(15),
            MaxResponseContentBufferSize = 64 * 1024
        };
    }

    /// <summary>
    /// Gate, validity, pairing, expiry and schedule are all checked before the secret is read. Once
    /// the request has started, any failure is reported as Unknown/Ambiguous rather than retryable,
    /// because the provider may already have the message.
    /// </summary>
    public async Task<TransportResult> SendAsync(NotificationEvent notification, NotificationSubscription subscription,
                                                 CancellationToken cancellationToken)
    {
        // Both scopes must pass the gate, so only Zalderel scopes are sent, and only while the
        // gate is on.
        if (!_gate.Allows(notification.Scope) || !_gate.Allows(subscription.Scope)
            || !subscription.Allows(_clock.GetUtcNow()))
            return new(TransportOutcome.Disabled, DeliveryCode.Disabled);
        try { notification.Validate(); subscription.Validate(); }
        catch (ArgumentException) { return new(TransportOutcome.Rejected, DeliveryCode.Invalid); }
        // The event and subscription must name the same scope, with record equality on all three
        // fields, the same kind, and this adapter's channel.
        if (notification.Scope != subscription.Scope || notification.Kind != subscription.Policy.Kind
            || subscription.Channel != Channel)
            return new(TransportOutcome.Rejected, DeliveryCode.Invalid);
        if (notification.ExpiresAtUtc <= _clock.GetUtcNow())
            return new(TransportOutcome.Disabled, DeliveryCode.Expired);
        // A future scheduled time defers delivery under the QuietHours code. So does a
        // next-outside-quiet time from NotificationClock that lies after now.
        if (notification.ScheduledAtUtc > _clock.GetUtcNow()
            || NotificationClock.OutsideQuiet(_clock.GetUtcNow(), subscription) > _clock.GetUtcNow())
            return new(TransportOutcome.Disabled, DeliveryCode.QuietHours);
        // Once started is true, the provider may have received the message; the final catch uses
        // this flag to classify exceptions.
        bool started = false;
        try
        {
            string? token = await _secrets.ReadAsync(subscription.Scope, Channel, subscription.CredentialId,
                                                    cancellationToken);
            if (string.IsNullOrWhiteSpace(token)) return new(TransportOutcome.Rejected, DeliveryCode.SecretMissing);
            // Tokens over 512 characters, or containing control or whitespace characters, are
            // refused. Telegram tokens must also be digits, a colon and letters, digits,
            // underscores or hyphens, because the token goes into the request path.
            if (token.Length > 512 || token.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))
                || (Channel == DeliveryChannel.Telegram && !Regex.IsMatch(token, "^[0-9]+:[a-zA-Z0-9_-]+$")))
                return new(TransportOutcome.Rejected, DeliveryCode.Invalid);
            long recipient = long.Parse(subscription.RecipientId, CultureInfo.InvariantCulture);
            // Telegram puts the token in the path as /bot{token}/sendMessage. Max uses the
            // relative path messages?user_id=42 or chat_id=42, chosen by recipient kind, plus
            // disable_link_preview=true. That path is resolved under the base URI, and the token
            // goes in the Authorization header.
            string path = Channel == DeliveryChannel.Telegram ? "/bot" + token + "/sendMessage" :
                          "messages?" + (subscription.RecipientKind == RecipientKind.User ? "user_id" : "chat_id")
                          + "=" + recipient.ToString(CultureInfo.InvariantCulture) + "&disable_link_preview=true";
            using HttpRequestMessage request = new(HttpMethod.Post, new Uri(_endpoint, path));
            if (Channel == DeliveryChannel.Telegram) request.Content = TelegramAdapter.CreateContent(recipient, notification);
            else { request.Headers.Add("Authorization", token); request.Content = JsonContent.Create(new { text = notification.Text, notify = true }); }
            // The secret read may have taken time, so the mutable gate, subscription window,
            // expiry and quiet hours are checked again just before sending.
            if (!_gate.Allows(notification.Scope) || !subscription.Allows(_clock.GetUtcNow()))
                return new(TransportOutcome.Disabled, DeliveryCode.Disabled);
            if (notification.ExpiresAtUtc <= _clock.GetUtcNow())
                return new(TransportOutcome.Disabled, DeliveryCode.Expired);
            if (NotificationClock.OutsideQuiet(_clock.GetUtcNow(), subscription) > _clock.GetUtcNow())
                return new(TransportOutcome.Disabled, DeliveryCode.QuietHours);
            // A cancellation up to here yields Retryable/Unavailable; after started is set, it
            // yields Unknown/Ambiguous.
            cancellationToken.ThrowIfCancellationRequested();
            started = true;
            using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseContentRead,
                                                                       cancellationToken);
            int status = (int)response.StatusCode;
            TimeSpan? retry = response.Headers.RetryAfter?.Delta;
            // An absolute Retry-After date becomes a delay from now. It can be negative, which
            // BoundRetry raises to one second.
            if (response.Headers.RetryAfter?.Date is { } afterDate) retry = afterDate - _clock.GetUtcNow();
            JsonDocument? parsed = null;
            // An empty or non-JSON body leaves parsed null, and the HTTP status alone decides the
            // result.
            try { string body = await response.Content.ReadAsStringAsync(cancellationToken); parsed = JsonDocument.Parse(body); }
            catch (JsonException) { }
            using (parsed)
            {
                JsonElement? root = parsed?.RootElement;
                if (Channel == DeliveryChannel.Telegram && root is { ValueKind: JsonValueKind.Object } telegramRoot)
                {
                    // Telegram's error_code in the body overrides the HTTP status. A positive
                    // parameters.retry_after, in seconds, overrides the header delay.
                    if (telegramRoot.TryGetProperty("error_code", out JsonElement error) && error.TryGetInt32(out int code))
                        status = code;
                    if (telegramRoot.TryGetProperty("parameters", out JsonElement parameters)
                        && parameters.ValueKind == JsonValueKind.Object
                        && parameters.TryGetProperty("retry_after", out JsonElement seconds)
                        && seconds.TryGetInt32(out int delay) && delay > 0)
                        retry = TimeSpan.FromSeconds(delay);
                }
                // Order matters: 429 is checked before the general 4xx rule. 408 is left out of
                // the rejections, so it falls through to Ambiguous.
                if (status == 429) return new(TransportOutcome.Retryable, DeliveryCode.RateLimited, null, BoundRetry(retry));
                if (status is 401 or 403) return new(TransportOutcome.Rejected, DeliveryCode.Unauthorized);
                if (status is >= 400 and < 500 and not 408) return new(TransportOutcome.Rejected, DeliveryCode.ProviderRejected);
                if (status is >= 300 and < 400) return new(TransportOutcome.Rejected, DeliveryCode.ProviderRejected);
                if (status >= 500)
                {
                    // A 5xx counts as known non-delivery only with a recognisable error body: ok
                    // set to false for Telegram, or a string code for Max. That case is Retryable;
                    // any other 5xx is Ambiguous.
                    bool knownNonDelivery = root is { ValueKind: JsonValueKind.Object } errorBody
                        && (Channel == DeliveryChannel.Telegram
                            ? errorBody.TryGetProperty("ok", out JsonElement f) && f.ValueKind == JsonValueKind.False
                            : errorBody.TryGetProperty("code", out JsonElement code) && code.ValueKind == JsonValueKind.String);
                    return knownNonDelivery
                        ? new(TransportOutcome.Retryable, DeliveryCode.Unavailable, null, BoundRetry(retry))
                        : new(TransportOutcome.Unknown, DeliveryCode.Ambiguous);
                }
                // A 2xx is Sent only with a provider message id. For Telegram that is a positive
                // result.message_id; for Max it is a string message.body.mid.
                if (response.IsSuccessStatusCode && root is { ValueKind: JsonValueKind.Object } body)
                {
                    string? id = null;
                    if (Channel == DeliveryChannel.Telegram && body.TryGetProperty("ok", out JsonElement ok)
                        && ok.ValueKind == JsonValueKind.True && body.TryGetProperty("result", out JsonElement result)
                        && result.ValueKind == JsonValueKind.Object && result.TryGetProperty("message_id", out JsonElement mid)
                        && mid.TryGetInt64(out long messageId) && messageId > 0)
                        id = messageId.ToString(CultureInfo.InvariantCulture);
                    if (Channel == DeliveryChannel.Max && body.TryGetProperty("message", out JsonElement message)
                        && message.ValueKind == JsonValueKind.Object
                        && message.TryGetProperty("body", out JsonElement mbody)
                        && mbody.ValueKind == JsonValueKind.Object
                        && mbody.TryGetProperty("mid", out JsonElement providerMid)
                        && providerMid.ValueKind == JsonValueKind.String) id = providerMid.GetString();
                    // The id must be at most 200 letters, digits, underscores, dots or hyphens,
                    // and must not contain the token. Otherwise the result falls through to
                    // Ambiguous.
                    if (id is not null && id.Length <= 200 && !id.Contains(token, StringComparison.Ordinal)
                        && Regex.IsMatch(id, "^[a-zA-Z0-9_.-]+$"))
                        return new(TransportOutcome.Sent, DeliveryCode.Delivered, id);
                }
                return new(TransportOutcome.Unknown, DeliveryCode.Ambiguous);
            }
        }
        catch { return new(started ? TransportOutcome.Unknown : TransportOutcome.Retryable,
                           started ? DeliveryCode.Ambiguous : DeliveryCode.Unavailable); }
    }
    /// <summary>
    /// Keeps provider delays between one second and two days. Null stays null, zero or negative
    /// becomes one second, and anything over two days becomes two days. For example, retry_after 30
    /// gives 30 seconds.
    /// </summary>
    private static TimeSpan? BoundRetry(TimeSpan? retry) => retry is { } value
        ? value <= TimeSpan.Zero ? TimeSpan.FromSeconds(1)
        : value > TimeSpan.FromDays(2) ? TimeSpan.FromDays(2) : retry : null;

    /// <summary>
    /// Disposing this HttpClient also disposes its handler, including one passed in.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
/// <summary>
/// Names the product, organization and store location of a notification; two scopes are equal only
/// when all three match.
/// </summary>
public sealed record NotificationScope
{
    public NotificationScope(string ProductId, Guid OrganizationId, Guid StoreLocationId)
    {
        this.ProductId = ProductId;
        this.OrganizationId = OrganizationId;
        this.StoreLocationId = StoreLocationId;
    }

    public string ProductId { get; init; }
    public Guid OrganizationId { get; init; }
    public Guid StoreLocationId { get; init; }

    /// <summary>A type-level allowlist of known product identifiers.</summary>
    public void Validate()
    {
        // Unknown product ids and empty organization or store GUIDs throw ArgumentException, which
        // SendAsync reports as Invalid.
        if (ProductId is not ("zalderel-checklist" or "mirinor")
            || OrganizationId == Guid.Empty || StoreLocationId == Guid.Empty)
            throw new ArgumentException("Invalid notification scope.");
    }

    public void Deconstruct(out string ProductId, out Guid OrganizationId, out Guid StoreLocationId)
    {
        ProductId = this.ProductId;
        OrganizationId = this.OrganizationId;
        StoreLocationId = this.StoreLocationId;
    }
}

/// <summary>One mutable external safety brake checked before and again at delivery start.</summary>
public sealed class NotificationProductGate
{
    /// <summary>
    /// The flag is an int read and written through Volatile, so a change made on one thread is seen
    /// by senders on others. The default of 0 means the gate starts closed.
    /// </summary>
    private int _enabled;

    public bool ZalderelEnabled
    {
        get => Volatile.Read(ref _enabled) == 1;
        set => Volatile.Write(ref _enabled, value ? 1 : 0);
    }

    /// <summary>
    /// A scope for any product other than Zalderel is refused whatever the flag says.
    /// </summary>
    public bool Allows(NotificationScope scope) =>
        scope.ProductId == "zalderel-checklist" && ZalderelEnabled;
}
