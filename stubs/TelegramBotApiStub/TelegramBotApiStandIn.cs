/*
 * Serves sendMessage on loopback only, checking each request in Handle and answering with a
 * counted message_id.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelegramBotApiStub;

/// <summary>The sendMessage stand-in; see Program.cs.</summary>
public sealed class TelegramBotApiStandIn : IDisposable
{
    private static readonly Regex Path = new("^/bot([0-9]+:[a-zA-Z0-9_-]+)/sendMessage$", RegexOptions.IgnoreCase);
    private static readonly Regex Tag = new(@"<(/?)([a-z-]+)[^>]*>");
    private static readonly HashSet<string> HtmlTags = ["b", "strong", "i", "em", "u", "ins", "s", "strike", "del", "code", "pre", "a", "tg-spoiler", "span", "blockquote"];
    private readonly HttpListener _listener = new();
    private readonly TextWriter? _log;
    private int _messageId;

    public Uri Endpoint { get; }

    private TelegramBotApiStandIn(int port, TextWriter? log)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        }
        Endpoint = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Endpoint.ToString());
        _log = log;
    }

    public static TelegramBotApiStandIn Start(int port = 0, TextWriter? log = null)
    {
        var standIn = new TelegramBotApiStandIn(port, log);
        standIn._listener.Start();
        _ = standIn.ServeAsync();
        return standIn;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            try { await AnswerAsync(context); }
            catch (Exception e)
            {
                _log?.WriteLine("stand-in: " + e.Message);
                try { context.Response.Abort(); } catch (ObjectDisposedException) { }
            }
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        string body = await new StreamReader(request.InputStream, Encoding.UTF8).ReadToEndAsync();
        var (status, json) = Handle(request.HttpMethod, request.Url!.AbsolutePath, request.ContentType, body);
        _log?.WriteLine($"stand-in: {request.HttpMethod} sendMessage -> {status} {json}");
        byte[] bytes = Encoding.UTF8.GetBytes(json);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private (int, string) Handle(string method, string path, string? contentType, string body)
    {
        if (!Path.IsMatch(path)) return Error(404, "Not Found");
        // Only a JSON POST passes here, whereas the real Bot API also takes GET query parameters
        // and form-encoded or multipart bodies.
        if (method != "POST" || contentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) != true)
            return Error(400, "Bad Request: expected a JSON POST");
        JsonDocument document;
        try { document = JsonDocument.Parse(body); }
        catch (JsonException) { return Error(400, "Bad Request: invalid JSON"); }
        using var _ = document;
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("chat_id", out var chat)
            || !(chat.ValueKind == JsonValueKind.Number && chat.TryGetInt64(out long chatId) && chatId != 0
                 || chat.ValueKind == JsonValueKind.String && chat.GetString()!.StartsWith('@')))
            return Error(400, "Bad Request: chat not found");
        if (!root.TryGetProperty("text", out var textElement) || textElement.ValueKind != JsonValueKind.String)
            return Error(400, "Bad Request: message text is empty");
        string text = textElement.GetString()!;
        string? parseMode = root.TryGetProperty("parse_mode", out var mode) ? mode.GetString() : null;
        if (parseMode is not (null or "HTML" or "MarkdownV2" or "Markdown"))
            return Error(400, "Bad Request: unsupported parse_mode");
        // Only HTML text is checked for entities; Markdown and MarkdownV2 text is accepted
        // unparsed, whereas the real Bot API rejects malformed markup in those modes too.
        if (parseMode == "HTML")
        {
            var open = new Stack<string>();
            foreach (Match tag in Tag.Matches(text))
            {
                string name = tag.Groups[2].Value;
                if (!HtmlTags.Contains(name)) return Error(400, $"Bad Request: can't parse entities: unsupported start tag \"{name}\"");
                if (tag.Groups[1].Length == 0) open.Push(name);
                else if (!open.TryPop(out var top) || top != name) return Error(400, "Bad Request: can't parse entities: unmatched end tag");
            }
            if (open.Count > 0) return Error(400, "Bad Request: can't parse entities: unclosed start tag");
            text = WebUtility.HtmlDecode(Tag.Replace(text, ""));
        }
        if (string.IsNullOrWhiteSpace(text)) return Error(400, "Bad Request: message text is empty");
        if (text.Length > 4096) return Error(400, "Bad Request: message is too long");
        // The result holds only message_id, where the real Bot API returns the whole sent Message
        // object.
        return (200, JsonSerializer.Serialize(new { ok = true, result = new { message_id = Interlocked.Increment(ref _messageId) } }));
    }

    private static (int, string) Error(int code, string description) =>
        (code, JsonSerializer.Serialize(new { ok = false, error_code = code, description }));

    public void Dispose() => _listener.Close();
}
