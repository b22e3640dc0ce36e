/*
 * Immutable records describing one inbound support email and its attachments; the case code and
 * the attachment list are optional and default to null.
 */
namespace ZALDEREL.Checklist.Contracts.Support;

public sealed record SupportAttachmentInput(string Name, string ContentType, byte[] Content);

public sealed record EmailSupportInbound(
    string MessageId,
    string Sender,
    string Recipient,
    bool SenderAuthenticated,
    string Subject,
    string Text,
    string? CaseCode = null,
    IReadOnlyList<SupportAttachmentInput>? Attachments = null);
