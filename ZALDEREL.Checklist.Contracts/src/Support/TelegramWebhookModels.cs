/*
 * Records that System.Text.Json fills from a Telegram Bot API webhook update, mapped by the
 * snake_case names in the attributes. An update may carry no message; a message holds its chat,
 * optional text or caption, a document, photos and the message it replies to.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Support;

/// <summary>Update Telegram Bot API (webHook) — минимальный срез для IT-бота.</summary>
public sealed record TelegramWebhookUpdate(
    [property: JsonPropertyName("update_id")] long UpdateId,
    [property: JsonPropertyName("message")] TelegramWebhookMessage? Message = null);

/// <summary>
/// ReplyToMessage has this same type, so a quoted message is read with the same fields.
/// </summary>
public sealed record TelegramWebhookMessage(
    [property: JsonPropertyName("message_id")] long MessageId,
    [property: JsonPropertyName("chat")] TelegramWebhookChat Chat,
    [property: JsonPropertyName("text")] string? Text = null,
    [property: JsonPropertyName("reply_to_message")] TelegramWebhookMessage? ReplyToMessage = null,
    [property: JsonPropertyName("caption")] string? Caption = null,
    [property: JsonPropertyName("document")] TelegramWebhookDocument? Document = null,
    [property: JsonPropertyName("photo")] IReadOnlyList<TelegramWebhookPhoto>? Photos = null);

/// <summary>
/// Name and Size are nullable, so either may be absent.
/// </summary>
public sealed record TelegramWebhookDocument(
    [property: JsonPropertyName("file_id")] string FileId,
    [property: JsonPropertyName("file_name")] string? Name,
    [property: JsonPropertyName("file_size")] long? Size);

/// <summary>
/// Only the file id of each photo entry is kept.
/// </summary>
public sealed record TelegramWebhookPhoto(
    [property: JsonPropertyName("file_id")] string FileId);

public sealed record TelegramWebhookChat(
    long Id);
