/*
 * Builds Russian billing notices: a warning shown only during a trial, and one paragraph per limit
 * reduction naming the stores archived automatically.
 */
using ZALDEREL.Checklist.Contracts.Billing;

namespace ZALDEREL.Checklist.App.ViewModels;

/// <summary>
/// Вынесенные формулировки финансового интерфейса.
/// </summary>
public static class BillingNoticeText
{
    public static string TrialWarning(string status)
    {
        // Only the exact status "Trial" yields the warning; any other value gives empty text.
        return status == "Trial"
            ? "Оплаченный период начнётся сразу после оплаты. Оставшиеся пробные дни не прибавляются к оплаченному периоду."
            : "";
    }

    public static string ArchivedStores(IReadOnlyList<BillingLicenseNotice> notices)
    {
        // A null or empty list gives empty text; each notice's UTC time is shown in the machine's
        // local time, and paragraphs are joined with newlines.
        return notices is null
            ? ""
            : string.Join("\n", notices.Select(n =>
                $"{n.OccurredAtUtc.ToLocalTime():dd.MM.yyyy HH:mm}: оплаченный лимит снижен до {n.LicensedCount}. " +
                $"Автоматически отправлены в архив: {string.Join(", ", n.Stores.Select(s =>
                    "«" + s.Name + "»"))}. " +
                "Все данные сохранены. В разделе торговых точек можно архивировать другую точку и восстановить нужную в пределах лимита."));
    }
}
