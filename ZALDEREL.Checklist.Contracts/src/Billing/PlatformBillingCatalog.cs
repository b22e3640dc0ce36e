using System;

namespace ZALDEREL.Checklist.Contracts.Billing
{
    /// <summary>Строка каталога тарифов (read-only для SPA).</summary>
    public sealed record PlatformBillingPlanRow(
        string PlanId,
        string DisplayName,
        string BillingInterval,
        long? AmountMinor,
        string Currency,
        bool IsActive,
        bool IsDevelopmentOnly,
        string ProductId = "mirinor",
        int DurationMonths = 0,
        long? UnitPriceMinor = null);

    /// <summary>Срез текущей подписки для экрана Settings (из локального обработчика).</summary>
    public sealed record PlatformBillingSubscriptionRow(
        string ProviderKey,
        string ProductId,
        string? ExternalCustomerId,
        string? ExternalSubscriptionId,
        string? Plan,
        DateTime? PaidThroughUtc,
        string? RenewalState,
        DateTime? LastSuccessfulPaymentAtUtc,
        DateTime? LastFailedPaymentAtUtc,
        string? BillingPlanId = null,
        int? LicensedStoreLocationCount = null,
        bool AutoRenewEnabled = false);
}
