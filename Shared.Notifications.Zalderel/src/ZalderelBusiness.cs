namespace Shared.Notifications.Zalderel;

/// <summary>
/// Конечное месяц, обычный магазин, школа и весь бизнес.
/// </summary>
public sealed record BusinessMonth(DateOnly From, DateOnly Through, BusinessFigures Store,
    BusinessFigures School, BusinessFigures Unallocated, BusinessFigures Total,
    IReadOnlyList<string> UnallocatedSkus, bool Confirmed = false);

/// <summary>
/// Оценка остатка за период: маржа магазина и ориентировочная розничная стоимость.
/// </summary>
public sealed record StockValuation(DateOnly From, DateOnly Through, decimal StoreMargin, decimal RetailEstimate);

/// <summary>
/// Фактические продажи и известные себестоимости.
/// </summary>
public sealed record ObservedSales(int Operations, decimal Revenue, decimal Returns, decimal KnownCost,
    decimal? Cost, decimal? Profit, decimal? Margin, int UncertainCostOperations,
    decimal UncertainCostRevenue, IReadOnlyList<string> UncertainCostSkus, int SchoolOperations,
    decimal SchoolRevenue, decimal? SchoolCost);

/// <summary>
/// Один магазинный день.
/// </summary>
public sealed record ObservedDay(DateOnly Day, DateTime SourceCreatedLocal, ObservedSales Values,
    IReadOnlyList<string> Problems);
