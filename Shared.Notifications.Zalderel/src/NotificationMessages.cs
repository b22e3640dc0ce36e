using Shared.Notifications;

namespace Shared.Notifications.Zalderel;

/// <summary>
/// Общий срез остатков без привязки к ПК.
/// </summary>
public sealed record StockSummary(
    decimal Quantity,
    decimal Cost,
    IReadOnlyDictionary<string, decimal> Categories,
    IReadOnlyList<string> AmbiguousGroups,
    int? SkuCount = null,
    IReadOnlyDictionary<string, string>? SkuGroups = null);

/// <summary>
/// Общий срез смены без привязки к ПК.
/// </summary>
public sealed record ShiftSummary(int SalesCount, int Returns, decimal Revenue, int? FiscalChecks, string? Reconciliation);

/// <summary>
/// Дневное уведомление Finance без привязки к ПК.
/// </summary>
public sealed record FinanceSummary(
    DateOnly WorkDate,
    SalesSummary Daily,
    SalesSummary Month,
    StockSummary Stock,
    IReadOnlyList<string> Problems,
    ShiftSummary? Shift = null,
    FinanceReview? Review = null,
    StockValuation? Valuation = null);

/// <summary>
/// Итоги произвольного Finance-периода без привязки к ПК.
/// </summary>
public sealed record BusinessFigures(
    int Operations,
    decimal Revenue,
    decimal? Cost,
    decimal? Profit,
    decimal? Margin);
