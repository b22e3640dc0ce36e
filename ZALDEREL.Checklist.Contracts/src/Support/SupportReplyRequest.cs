/*
 * Reply payload holding a target identifier, message text and an explicit confirmation flag.
 */
namespace ZALDEREL.Checklist.Contracts.Support;

public sealed record SupportReplyRequest(Guid Id, string Text, bool Confirmed);
