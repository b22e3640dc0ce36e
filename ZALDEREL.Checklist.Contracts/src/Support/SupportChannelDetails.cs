/*
 * Records describing a support channel: whether replies are allowed, and its attachments, each
 * with identity, media type, byte length and state.
 */
namespace ZALDEREL.Checklist.Contracts.Support;

public sealed record SupportAttachmentRow(
    Guid        Id,
    string      Name,
    string      ContentType,
    long        Length,
    string      State);

public sealed record SupportChannelDetails(
    string                           Channel,
    bool                             CanReply,
    IReadOnlyList<SupportAttachmentRow> Attachments);
