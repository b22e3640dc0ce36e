/*
 * Builds the Russian title, the message and the renewal flag shown for an organization's
 * entitlement. A subscription access status of "Archived" overrides the effective status in both
 * texts.
 */
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.Application.Models;

public static class EntitlementPresentation
{
    /// <summary>
    /// Archived access wins over any effective status. Trial, GracePeriod and Suspended get titles,
    /// and any other status or a null entitlement gives an empty string.
    /// </summary>
    public static string Title(OrganizationEntitlement? e) =>
        e?.Subscription?.AccessStatus == "Archived" ? "Организация в архиве" :
        e?.EffectiveStatus switch
        {
            OrganizationEntitlementStatus.Trial => "Пробный период",
            OrganizationEntitlementStatus.GracePeriod => "Льготный период",
            OrganizationEntitlementStatus.Suspended => "Доступ приостановлен",
            _ => ""
        };

    /// <summary>
    /// Trial text adds the remaining days only when RemainingDays has a value. Dates are converted
    /// to local time and shown as dd.MM.yyyy HH:mm, and they print empty when the end date is null.
    /// </summary>
    public static string Message(OrganizationEntitlement? e) =>
        e?.Subscription?.AccessStatus == "Archived"
            ? "Данные сохранены. Для восстановления доступа обратитесь в поддержку. Повторная активация устройства не требуется."
            : e?.EffectiveStatus switch
            {
                OrganizationEntitlementStatus.Trial => e.Subscription?.RemainingDays is { } days ? $"Осталось {days} дн. Полный доступ до {e.TrialEndsAtUtc?.ToLocalTime():dd.MM.yyyy HH:mm}." : $"Полный доступ до {e.TrialEndsAtUtc?.ToLocalTime():dd.MM.yyyy HH:mm}.",
                OrganizationEntitlementStatus.GracePeriod => $"Доступ необходимо продлить до {e.GraceEndsAtUtc?.ToLocalTime():dd.MM.yyyy HH:mm}. Сейчас работа и синхронизация доступны.",
                OrganizationEntitlementStatus.Suspended => "Изменение данных недоступно. Данные и привязка устройства сохранены. Для продления обратитесь в поддержку.",
                _ => ""
            };

    /// <summary>
    /// A null entitlement gives false because its null status matches neither pattern. The
    /// PartnerPilot plan is excluded even in grace or suspension.
    /// </summary>
    public static bool NeedsRenewal(OrganizationEntitlement? e) =>
        e?.Subscription?.Plan != "PartnerPilot" && e?.EffectiveStatus is OrganizationEntitlementStatus.GracePeriod or OrganizationEntitlementStatus.Suspended;
}
