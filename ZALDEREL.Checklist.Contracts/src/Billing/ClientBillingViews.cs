using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Billing;

/// <summary>Тариф в витрине клиента = подмножество полей из platform_billing_plan.</summary>
/// <param name="MonthlyComparisonSavingMinor">
/// Второй ценник на витрине, ниже основного: сколько клиент экономит за месяц.
/// null означает «не показывать блок».
/// </param>
/// <param name="UpcomingUnitPriceMinor">
/// Будущая цена тарифа для клиента; вместе с UpcomingEffectiveAtUtc задаёт дату, с которой
/// она действует. Если плановой цены нет — обе null.
/// </param>
public sealed record BillingPlanOffer(
    string PlanId,
    string DisplayName,
    int DurationMonths,
    long UnitPriceMinor,
    string Currency,
    bool IsActive,
    long? MonthlyComparisonSavingMinor = null,
    long? UpcomingUnitPriceMinor = null,
    DateTime? UpcomingEffectiveAtUtc = null);

/// <summary>
/// Тело PUT /api/platform/price-schedule/`{planId}` — плановая цена с момента
/// EffectiveAtUtc. Неизвестные поля в теле запрещены.
/// </summary>
/// <param name="ReplacesId">ре-шедулинг: id прежней плановой версии.</param>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PlatformPriceScheduleRequest(
    Guid Id,
    long UnitPriceMinor,
    DateTime EffectiveAtUtc,
    string Reason,
    Guid? ReplacesId = null);

/// <summary>Тело POST /api/platform/price-schedule/`{planId}`/`{id}`/cancel.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PlatformPriceCancelRequest(string Reason);

/// <summary>
/// Строка платформенной истории плановых цен, GET /api/platform/price-schedule.
/// </summary>
public sealed record PlatformPriceRevisionRow(
    Guid Id,
    string PlanId,
    long UnitPriceMinor,
    DateTime EffectiveAtUtc,
    DateTime CreatedAtUtc,
    Guid ActorId,
    string Reason,
    DateTime? CancelledAtUtc,
    Guid? CancelledBy,
    string? CancellationReason);
