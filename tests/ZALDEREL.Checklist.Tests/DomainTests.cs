/*
 * Checks pure domain rules: store-scoped default task ids, the monthly task window, metric number
 * formatting and the loading of legal document revisions.
 */
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Scheduling;
using ZALDEREL.Checklist.Domain.Templates;

namespace ZALDEREL.Checklist.Tests;

public sealed class DomainTests
{
    [Fact]
    public void StoreScopedIdsAreStablePerStoreAndDifferBetweenStores()
    {
        var storeA = Guid.NewGuid();
        var storeB = Guid.NewGuid();
        var now = DateTime.UtcNow;

        // The same store gives the same two ids a day apart, and another store gives none of them,
        // so the ids depend on the store and not on the time.
        var first = ClimateTaskDefaults.Create(storeA, now).Select(t => t.Id).ToArray();
        var again = ClimateTaskDefaults.Create(storeA, now.AddDays(1)).Select(t => t.Id).ToArray();
        var other = ClimateTaskDefaults.Create(storeB, now).Select(t => t.Id).ToArray();

        Assert.Equal(first, again);
        Assert.Equal(2, first.Distinct().Count());
        Assert.Empty(first.Intersect(other));
    }

    [Theory]
    [InlineData("2026-02-02", 25, 10, "2026-01-25", "2026-02-03")]
    [InlineData("2026-03-10", 10, 1, "2026-03-10", "2026-03-10")]
    public void MonthlyWindowFindsTheCycleHoldingTheDate(string date, int day, int window, string start, string end)
    {
        // 25 January with a 10-day window ends on 3 February, the start day counting as day one,
        // so 2 February falls in that cycle; a 1-day window holds only its start day.
        Assert.True(MonthlyTaskWindow.TryGetCycle(DateOnly.Parse(date), day, window, out var cycleStart, out var cycleEnd));
        Assert.Equal(DateOnly.Parse(start), cycleStart);
        Assert.Equal(DateOnly.Parse(end), cycleEnd);
    }

    [Theory]
    [InlineData("2026-03-11", 10, 1)]
    [InlineData("2026-04-30", 31, 5)]
    [InlineData("2026-03-10", 10, 29)]
    [InlineData("2026-03-10", null, 1)]
    public void MonthlyWindowRejectsDatesOutsideAndInvalidSettings(string date, int? day, int window)
    {
        // 30 April with day 31 is refused, and a 29-day window is refused even on its own start
        // day.
        Assert.False(MonthlyTaskWindow.TryGetCycle(DateOnly.Parse(date), day, window, out _, out _));
    }

    [Fact]
    public void FractionsNeedTheSettingAndWholeAnswersShowNoDecimals()
    {
        Assert.True(MetricNumberPolicy.AllowsFraction("кг", configured: true));
        Assert.False(MetricNumberPolicy.AllowsFraction("кг", configured: false));
        // 12.00m formats as "12" with the unit left out of the result.
        Assert.Equal("12", MetricNumberPolicy.FormatAnswer(12.00m, "посетителей", System.Globalization.CultureInfo.InvariantCulture));
    }

    [Fact]
    public void LegalRevisionLoadsAndUnknownRevisionIsRefused()
    {
        var document = MirinorLegalDocuments.Load(MirinorLegalVersions.Terms);

        Assert.Equal("Публичная оферта", document.Title);
        Assert.Equal("11.10.2026", document.RevisionDate);
        Assert.Contains(MirinorLegalVersions.Terms, document.Text);
        // 64 characters is the length of a SHA-256 digest written in hex.
        Assert.Equal(64, document.Sha256.Length);
        Assert.All(MirinorLegalDocuments.Versions, version => MirinorLegalDocuments.Load(version));
        Assert.Throws<ArgumentException>(() => MirinorLegalDocuments.Load("terms-unknown"));
    }
}
