using System.Globalization;
using System.Text;
using ZALDEREL.Checklist.Domain.Enums;

namespace Shared.Notifications.Zalderel;

public static class MetricReportFormatter
{
    /// <summary>
    /// Adds one line per number or text task of the day, in checklist order. A summary without such
    /// tasks comes back unchanged.
    /// </summary>
    public static string AppendToSummary(string summary, ScopedChecklistSnapshot snapshot)
    {
        var entries = MetricReportEntry.FromSnapshot(snapshot);
        if (entries.Count == 0) return summary;
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        // Names and answers are kept on one line, so a typed line break cannot start a report line
        // of its own, nor a message part when the text is split.
        static string OneLine(string value) => value.ReplaceLineEndings(" ").Trim();
        string Answer(MetricReportEntry e) => !e.HasAnswer ? "нет ответа"
            : e.ExecutionType == TaskExecutionType.Number
                ? e.NumberAnswer!.Value.ToString("0.############################", culture) + (string.IsNullOrWhiteSpace(e.Unit) ? "" : " " + OneLine(e.Unit))
                : OneLine(e.TextAnswer!);
        return summary + "\n\nПоказатели:\n" + string.Join("\n", entries.Select(e => OneLine(e.Name) + ": " + Answer(e)));
    }

    /// <summary>
    /// Splits at line breaks into parts of at most maxLength characters; a text that fits comes back
    /// as its only part. A line longer than maxLength is cut into parts of its own. Blank lines at a
    /// cut are dropped, so no part is blank.
    /// </summary>
    public static IReadOnlyList<string> SplitMessages(string text, int maxLength)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        bool open = false;
        void Flush()
        {
            var part = current.ToString().TrimEnd('\n');
            if (!string.IsNullOrWhiteSpace(part)) parts.Add(part);
            current.Clear(); open = false;
        }
        foreach (var line in text.Split('\n'))
        {
            if (open && current.Length + 1 + line.Length > maxLength) Flush();
            if (line.Length > maxLength)
            {
                Flush();
                for (int i = 0; i < line.Length;)
                {
                    int n = Math.Min(maxLength, line.Length - i);
                    // A surrogate pair is never cut in two.
                    if (i + n < line.Length && char.IsHighSurrogate(line[i + n - 1])) n--;
                    current.Append(line, i, n); Flush();
                    i += n;
                }
                continue;
            }
            if (!open && line.Length == 0 && parts.Count > 0) continue;
            if (open) current.Append('\n');
            current.Append(line); open = true;
        }
        // The last part keeps its trailing line break, so a text that fits stays as it is.
        if (open && !string.IsNullOrWhiteSpace(current.ToString())) parts.Add(current.ToString());
        if (parts.Count > 2048) throw new InvalidOperationException("Daily report is too long.");
        return parts;
    }
}
