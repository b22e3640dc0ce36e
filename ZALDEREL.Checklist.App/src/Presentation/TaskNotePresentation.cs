namespace ZALDEREL.Checklist.App.Presentation;

/// <summary>
/// A task's note as the checklist shows it: a one-line preview in the row and the whole text in the
/// note window.
/// </summary>
public sealed record TaskNotePresentation(string TaskName, string Description, string ScheduleText)
{
    /// <summary>
    /// Longer descriptions, or ones with several lines, are cut to this many characters in the row.
    /// </summary>
    public const int PreviewLength = 80;

    public static TaskNotePresentation Create(string name, string? description, DateOnly date, TimeOnly? scheduledTime)
    {
        var scheduleText = date.ToString("dd.MM.yyyy") + (scheduledTime is { } time ? $" · {time:HH\\:mm}" : string.Empty);
        return new TaskNotePresentation(name, description?.Trim() ?? string.Empty, scheduleText);
    }

    public bool HasDescription => Description.Length > 0;

    public bool IsLong => Description.Length > PreviewLength || Description.Contains('\n');

    /// <summary>
    /// The first line, cut with an ellipsis when the note goes on.
    /// </summary>
    public string PreviewText
    {
        get
        {
            var firstLine = Description.Split('\n')[0].TrimEnd('\r');
            return !IsLong ? firstLine
                : firstLine.Length > PreviewLength ? firstLine[..PreviewLength].TrimEnd() + "…"
                : firstLine + "…";
        }
    }
}
