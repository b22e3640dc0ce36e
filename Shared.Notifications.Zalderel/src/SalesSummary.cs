/*
 * Sales figures, with optional check and sale counts defaulting to null.
 */
namespace Shared.Notifications.Zalderel;

public sealed record SalesSummary(
    decimal Revenue,
    decimal Returns,
    decimal Cost,
    decimal Profit,
    decimal? Margin,
    int? Checks = null,
    int? ReturnChecks = null,
    int? SalesCount = null);
