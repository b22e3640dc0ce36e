/*
 * A titled group of text lines for a daily summary.
 */
namespace Shared.Notifications.Zalderel;
public sealed record DailySummarySection(string Title,IReadOnlyList<string> Lines);
