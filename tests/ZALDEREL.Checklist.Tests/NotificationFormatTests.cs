/*
 * Checks the text layer of notifications. It covers how a rendered daily summary becomes a
 * Telegram HTML message and how long reports are split into sized parts. It also covers how quiet
 * hours and local-time conversion pick a send instant, and how daily report part keys are built
 * and parsed. The tests call the static formatters and clocks directly, with no outbox or
 * dispatcher.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Shared.Notifications;
using Shared.Notifications.Zalderel;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Tests;

public sealed class NotificationFormatTests : NotificationTestKit
{
    [Fact]
    public async Task TelegramSendsTheDailySummaryAsHtmlWithBoldHeadingsAndAmounts()
    {
        var metric = Item("Покупателей <утро>", TaskExecutionType.Number, null, true) with { NumberAnswer = 12.5m, MetricUnit = "чел." };
        var snapshot = Snapshot(metric) with
        {
            Finance = new FinanceSummary(new DateOnly(2025, 6, 10), new SalesSummary(1234.5m, 0, 700, 534.5m, 43.3m),
                new SalesSummary(0, 0, 0, 0, null), new StockSummary(3, 2000, new Dictionary<string, decimal>(), []), [])
        };
        // Only the summary rendered here goes out as HTML; a plain event, checked at the end, has
        // no parse_mode and its angle brackets are sent unescaped.
        var summary = Event(DayKey, NotificationKind.DailySummary) with { Text = DailySummaryRenderer.Render(snapshot, new TimedTaskStateService(Clock)) };
        using var json = JsonDocument.Parse(await TelegramAdapter.CreateContent(100500, summary).ReadAsStringAsync());
        Assert.Equal("HTML", json.RootElement.GetProperty("parse_mode").GetString());
        var lines = json.RootElement.GetProperty("text").GetString()!.Split('\n');
        Assert.Equal("<b><u>ZALDEREL — итог дня</u></b>", lines[0]);
        // HtmlEncode writes emoji and no-break spaces as numeric character references.
        var decoded = lines.Select(WebUtility.HtmlDecode).ToArray();
        Assert.Contains("<b>✅ ЗАДАЧИ</b>", decoded);
        Assert.Contains("<b>🎓 ШКОЛА НОТА ПЛЮС</b>", decoded);
        // The dot in the pattern matches any character, so the thousands separator may be written
        // in any form, while the decimal separator must be a comma.
        Assert.Contains(decoded, line => Regex.IsMatch(line, "^Общая выручка: <b>1.234,50 ₽</b>$"));
        // This is checked against the undecoded lines: the task name's angle brackets stay escaped
        // as entities, and 12.5 prints as 12,5.
        Assert.Contains("Покупателей &lt;утро&gt;: 12,5 чел.", lines);

        using var plain = JsonDocument.Parse(await TelegramAdapter.CreateContent(100500, Event()).ReadAsStringAsync());
        Assert.False(plain.RootElement.TryGetProperty("parse_mode", out _));
        Assert.Equal("ZALDEREL · <тест>", plain.RootElement.GetProperty("text").GetString());
    }

    [Fact]
    public void LongReportsSplitAtLinesAndOnlyTheFirstPartCarriesTheHeading()
    {
        // The text has 300 lines of about 50 characters plus one 9000-character line, which is
        // longer than the 4000 limit, so a split must also cut inside a line.
        var text = "ZALDEREL — итог дня\n10.06.2025\n\n" + string.Join("\n", Enumerable.Range(0, 300).Select(i => $"Строка {i}: " + new string('x', 40)))
                   + "\n\n" + new string('y', 9000) + "\n";
        var parts = MetricReportFormatter.SplitMessages(text, 4000);
        Assert.All(parts, part => Assert.True(part.Length <= 4000 && !string.IsNullOrWhiteSpace(part)));
        Assert.Single(parts, part => part.StartsWith("ZALDEREL — итог дня\n", StringComparison.Ordinal));
        // Removing newlines from both sides shows that splitting only adds or drops line breaks,
        // never other characters.
        Assert.Equal(text.Replace("\n", ""), string.Concat(parts).Replace("\n", ""));
        // Text under the limit comes back as one unchanged part.
        Assert.Equal(["Короткий отчёт\n"], MetricReportFormatter.SplitMessages("Короткий отчёт\n", 4000));
    }

    /// <summary>
    /// The 22:00–07:00 window wraps midnight, so 23:30 moves to 07:00 the next day and 02:00 moves
    /// to 07:00 the same day. 13:30 inside 13:00–14:00 moves to 14:00, and 12:00 falls outside the
    /// window and is kept.
    /// </summary>
    [Theory]
    [InlineData("22:00", "07:00", "23:30", "2025-06-11 07:00")]
    [InlineData("22:00", "07:00", "02:00", "2025-06-10 07:00")]
    [InlineData("13:00", "14:00", "13:30", "2025-06-10 14:00")]
    [InlineData("22:00", "07:00", "12:00", "2025-06-10 12:00")]
    public void QuietHoursMoveASendToTheirEnd(string start, string end, string now, string expected)
    {
        var subscription = Subscription(NotificationKind.TimedTaskDue, quiet: new QuietHours(TimeOnly.Parse(start), TimeOnly.Parse(end)));
        var instant = NotificationClock.AtLocal(new DateOnly(2025, 6, 10), TimeOnly.Parse(now), Zone);
        Assert.Equal(DateTime.Parse(expected), TimeZoneInfo.ConvertTime(NotificationClock.OutsideQuiet(instant, subscription), TimeZoneInfo.FindSystemTimeZoneById(Zone)).DateTime);
    }

    [Fact]
    public void LocalTimesInAGapMoveForwardAndAmbiguousOnesTakeTheLaterInstant()
    {
        // 02:30 does not exist on the spring-forward day, so it moves to 03:00 EDT, which is 07:00
        // UTC. 01:30 occurs twice on the fall-back day and takes the later, EST one, which is
        // 06:30 UTC.
        Assert.Equal(new DateTimeOffset(2025, 3, 9, 7, 0, 0, TimeSpan.Zero), NotificationClock.AtLocal(new DateOnly(2025, 3, 9), new TimeOnly(2, 30), "America/New_York"));
        Assert.Equal(new DateTimeOffset(2025, 11, 2, 6, 30, 0, TimeSpan.Zero), NotificationClock.AtLocal(new DateOnly(2025, 11, 2), new TimeOnly(1, 30), "America/New_York"));
    }

    [Fact]
    public void DailyReportKeysAreCanonical()
    {
        // Part 1 is the day key itself, later parts append /part/n, and 2048 is the highest part
        // number accepted.
        Assert.Equal((DayKey, DayKey + "/part/3"), (DailyReportIdentity.PartKey(DayKey, 1), DailyReportIdentity.PartKey(DayKey, 3)));
        Assert.Equal((DayKey, 2048), (DailyReportIdentity.BaseKey(DayKey + "/part/2048"), DailyReportIdentity.PartNumber(DayKey + "/part/2048")));
        Assert.Equal(1, DailyReportIdentity.PartNumber(DayKey));
        // Any key not in canonical form parses to (null, 0). This includes an explicit part 1, a
        // leading zero, a plus sign, a part over 2048, an impossible month and a key that is not a
        // day key.
        foreach (var key in new[] { DayKey + "/part/1", DayKey + "/part/07", DayKey + "/part/+3", DayKey + "/part/2049", "day/2025-13-10", "task/1" })
            Assert.Equal(((string?)null, 0), (DailyReportIdentity.BaseKey(key), DailyReportIdentity.PartNumber(key)));
        // PartKey refuses a key that already names a part, and a part number past 2048.
        Assert.Throws<ArgumentException>(() => DailyReportIdentity.PartKey(DayKey + "/part/2", 2));
        Assert.Throws<ArgumentException>(() => DailyReportIdentity.PartKey(DayKey, 2049));
    }
}
