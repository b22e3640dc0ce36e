/*
 * Carries the inputs of a finance review as immutable records and maps a slash-separated product
 * group path onto one of seven main stock category names, returning null when no single category
 * fits.
 */
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Enums;

namespace Shared.Notifications.Zalderel;

public sealed record AccountingAdjustment(
    string OperationKey,
    DateTime At,
    string Sku,
    decimal? SourceCost,
    decimal AccountingCost,
    string Reason);

public sealed record FinanceReview(
    IReadOnlyList<ObservedDay> History,
    ObservedSales MonthRows,
    IReadOnlyList<DateOnly> MonthObservedDays,
    IReadOnlyList<DateOnly> MonthUncoveredDays,
    StockSummary StockRows,
    DateTime? StockCreatedLocal,
    IReadOnlyList<string> StockProblems,
    BusinessMonth? Business = null,
    IReadOnlyList<AccountingAdjustment>? AccountingAdjustments = null);
public static class MainStockCategories
{
    /// <summary>
    /// Index order matters: Classify uses the first five as guitar categories, index 3 also for
    /// transacoustic guitars, index 5 for digital pianos and index 6 for strings.
    /// </summary>
    public static readonly IReadOnlyList<string> Names =
    [
        "Акустические гитары", "Бас-гитары", "Классические гитары",
        "Электроакустические гитары", "Электрогитары",
        "Цифровые пианино", "Струны"
    ];

    public static string? Classify(string group)
    {
        var path = group.Split('/').Select(x => x.Trim()).ToArray();
        // A path with fewer than two segments, such as a bare top-level group, is never
        // classified.
        if (path.Length < 2) return null;
        if (path[0] == "Гитары")
        {
            var catalog = Names.Take(5)
                .Where(n => path.Skip(1).Contains(n, StringComparer.Ordinal) ||
                            (n == Names[3] && path.Skip(1).Contains("Трансакустические гитары", StringComparer.Ordinal)))
                .ToArray();
            // Requiring exactly one match yields null when a path names two guitar categories,
            // e.g. "Гитары/Электрогитары/Бас-гитары".
            return catalog.Length == 1 ? catalog[0] : null;
        }
        if (path[0] == "Клавишные" && path[1] == "Цифровые пианино") return Names[5];
        if (path[0] == "Гитарные струны" && (path[1] == "Одиночные струны" || path[1].StartsWith("Струны для ", StringComparison.Ordinal))) return Names[6];
        return null;
    }
}
