/*
 * Builds the Russian-language end-of-day text for a checklist snapshot. When the snapshot has no
 * finance data, Render hands off to RenderChecklistOnly, which reports task counts, required
 * checks and climate readings. Otherwise it builds titled sections for tasks, climate, sales,
 * profitability, monthly business figures and stock, and ends with a status line. Both paths join
 * the sections with blank lines, pass the text through MetricReportFormatter.AppendToSummary and
 * add a trailing newline.
 */
using System.Globalization;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;

namespace Shared.Notifications.Zalderel;

public static class DailySummaryRenderer
{
    public static string Render(ScopedChecklistSnapshot snapshot, TimedTaskStateService timing)
    {
        if (snapshot.Finance is null)
            return RenderChecklistOnly(snapshot, timing);
        // ProductionInfo is required on this path, so a null value throws instead of rendering
        // without the climate section.
        var production = snapshot.ProductionInfo ?? throw new InvalidOperationException();
        var culture = CultureInfo.GetCultureInfo("ru-RU");
        // Finance data for a different work date is discarded, so every finance-derived value
        // below becomes null and renders as a placeholder such as "нет данных".
        var finance = snapshot.Finance.WorkDate == snapshot.Checklist.WorkDate ? snapshot.Finance : null;
        var daily = finance?.Daily;
        // Takes the review history entry for the checklist day as a fallback for missing daily
        // figures; SingleOrDefault throws if the history lists that day twice.
        var observed = finance?.Review?.History.SingleOrDefault(d => d.Day == snapshot.Checklist.WorkDate)?.Values;
        string Money(decimal? n) => n is { } v ? v.ToString("N2", culture) + " ₽" : "нет данных";
        string Percent(decimal? n) => n is { } v ? v.ToString("0.00", culture) + " %" : "не рассчитывается";
        // The format drops trailing zeros and keeps up to 28 decimals, so 12.500 renders as "12,5
        // шт." in ru-RU.
        string Quantity(decimal? n) => n is { } v ? v.ToString("0.############################", culture) + " шт." : "нет данных";
        string Climate(ClimateSummaryReading? r) => r is null ? "нет данных" : $"{r.TemperatureC.ToString("0.##", culture)} °C / {r.HumidityPercent.ToString("0.##", culture)} %";
        var shift = finance?.Shift;
        // The sales count uses the shift value when a shift exists and marks it "(по смене)". The
        // average check is computed only when checks is above zero, as (revenue + returns) /
        // checks: revenue 9000, returns 1000 and 4 checks give "2 500,00 ₽".
        var sections = new List<DailySummarySection> { new(
            "✅ ЗАДАЧИ",
            [
                $"Запланировано: {snapshot.Checklist.Tasks.Count}",
                $"Выполнено: {snapshot.Checklist.Tasks.Count(t => t.IsCompleted)}"
            ]),
            new(
                "🌡 ТЕМПЕРАТУРА И ВЛАЖНОСТЬ",
                [
                    $"Утро: {Climate(production.Climate?.Morning)}",
                    $"Вечер: {Climate(production.Climate?.Evening)}"
                ]),
            new(
                "💰 ПРОДАЖИ",
                [
                    $"Общая выручка: {Money(daily?.Revenue ?? observed?.Revenue)}",
                    $"Количество продаж: {(shift is null ? (daily?.SalesCount is { } n0 ? n0.ToString() : null) : shift.SalesCount.ToString()) ?? "нет данных"}{(shift is null ? "" : " (по смене)")}",
                    $"Средний чек: {(daily?.Checks is > 0 ? Money((daily.Revenue + daily.Returns) / daily.Checks.Value) : "не подтверждён")}",
                    $"Возвраты: {(daily is not null ? Money(daily.Returns) : observed is not null ? Money(observed.Returns) : "сумма не подтверждена")}{(shift is null ? "" : $"; по смене: {shift.Returns}")}"
                ]),
            new(
                "📈 ПРИБЫЛЬНОСТЬ",
                [
                    $"Общая себестоимость: {Money(daily?.Cost ?? observed?.Cost)}",
                    $"Общая валовая прибыль: {Money(daily?.Profit ?? observed?.Profit)}",
                    $"Общая валовая маржа: {Percent(daily?.Margin ?? observed?.Margin)}"
                ])
        };
        string[] BusinessLines(BusinessFigures? b) => [
            $"Выручка: {Money(b?.Revenue)}",
            $"Валовая прибыль: {Money(b?.Profit)}",
            $"Валовая маржа: {Percent(b?.Margin)}"
        ];
        var month = finance?.Review?.Business;
        sections.Add(new DailySummarySection("📅 ТЕКУЩИЙ МЕСЯЦ", [month is null ? "Период: нет данных" : $"Период: {month.From:dd.MM.yyyy}–{month.Through:dd.MM.yyyy}"]));
        sections.Add(new DailySummarySection("🏪 МАГАЗИН ZALDEREL", BusinessLines(month?.Store)));
        sections.Add(new DailySummarySection("🎓 ШКОЛА НОТА ПЛЮС", BusinessLines(month?.School)));
        // Business totals are shown only when the month reports zero unallocated operations; a
        // null month or any unallocated operation passes null, so every total line shows
        // placeholders.
        sections.Add(new DailySummarySection("📊 ИТОГО ПО БИЗНЕСУ", BusinessLines(month?.Unallocated.Operations == 0 ? month.Total : null)));
        // Confirmed stock figures take precedence over the review's stock rows.
        var stock = finance?.Stock ?? finance?.Review?.StockRows;
        sections.Add(new DailySummarySection(
            "📦 ТОВАРНЫЕ ОСТАТКИ",
            [
                $"Себестоимость запасов: {Money(stock?.Cost)}",
                $"Розничная стоимость (оценка): {(finance?.Valuation is { } v ? Money(v.RetailEstimate) : "не подтверждена")}",
                $"SKU: {(stock?.SkuCount is { } sk ? sk.ToString() : null) ?? "нет данных"}",
                $"Общее количество товара: {Quantity(stock?.Quantity)}"
            ]));
        // This flag is true when stock has no SkuGroups but lists that guitar group as ambiguous;
        // the fourth main category (index 3) then prints without a quantity.
        var oldCategories = stock?.SkuGroups is null && stock?.AmbiguousGroups.Contains("Гитары/Трансакустические гитары") == true;
        string CategoryLine(string n) => n + ": " + Quantity(oldCategories && n == MainStockCategories.Names[3] ? null : (stock?.Categories.TryGetValue(n, out var q) == true ? q : null));
        var basicProducts = MainStockCategories.Names.Select(CategoryLine).ToList();
        // The total is a sum only when the flag above is false and every main category has a
        // value; otherwise it prints "нет данных" rather than a partial sum.
        basicProducts.Add("Всего по категориям: " + Quantity(!oldCategories && stock is not null && MainStockCategories.Names.All(stock.Categories.ContainsKey) ? MainStockCategories.Names.Sum(n => stock.Categories[n]) : null));
        sections.Add(new DailySummarySection("🎸 ОСНОВНОЙ ТОВАР", basicProducts));
        // A missing piece of data (daily figures, a confirmed month, confirmed stock, a valuation
        // or shift fiscal checks) marks the status as preliminary.
        var incomplete = daily is null || month?.Confirmed != true || finance?.Stock is null || finance?.Valuation is null || shift?.FiscalChecks is null;
        var status = incomplete
            ? "Статус: данные предварительные или неполные; неподтверждённые показатели не рассчитаны."
            : "Статус: данные подтверждены.";
        // This runs after the status is chosen, so unallocated operations override even a
        // confirmed status.
        if (month?.Unallocated.Operations > 0)
            status = "Статус: данные предварительные; есть нераспределённые операции, общий итог не подтверждён.";
        return MetricReportFormatter.AppendToSummary(
            $"ZALDEREL — итог дня\n{snapshot.Checklist.WorkDate:dd.MM.yyyy}\n\n" + string.Join("\n\n", sections.Select(s => s.Title + "\n" + string.Join("\n", s.Lines))) + "\n\n" + status + "\n20:30 МСК",
            snapshot) + "\n";
    }

    private static string RenderChecklistOnly(ScopedChecklistSnapshot snapshot, TimedTaskStateService timing) {
        // Zero required items gives "не запланировано"; with 5 required and 3 done the text is
        // "нет подтверждения: 2 из 5".
        string Status(int total, int done) => total == 0 ? "не запланировано" : done == total ? "выполнено" : $"нет подтверждения: {total - done} из {total}";
        var production = snapshot.ProductionInfo ?? throw new InvalidOperationException();
        var tasks = snapshot.Checklist.Tasks;
        var sections = new List<DailySummarySection>();
        var required = new List<string> { "Правила: " + Status(production.RulesRequired, production.RulesDone) };
        if (production.Climate?.Enabled == true) required.Add("Климат: " + Status(production.ClimateRequired, production.ClimateDone));
        // Overdue tasks are counted by asking timing for each task's state on the checklist work
        // date.
        sections.Add(new(
            "Задачи:",
            [
                $"Запланировано: {tasks.Count}",
                $"Выполнено: {tasks.Count(t => t.IsCompleted)}",
                $"Без отметки выполнения: {tasks.Count(t => !t.IsCompleted)}",
                $"Просрочено по расписанию: {tasks.Count(t => timing.GetState(t, snapshot.Checklist.WorkDate).Status == TimedTaskStatus.Overdue)}"
            ]));
        sections.Add(new("Обязательные проверки", required));
        var climate = production.Climate;
        if (climate is { Enabled: true })
            sections.Add(new("Температура и влажность", ["Утро: " + ClimateText(climate.Morning), "Вечер: " + ClimateText(climate.Evening)]));
        // A section with an empty title prints only its lines; unlike Render, this path adds no
        // status line or time footer.
        return MetricReportFormatter.AppendToSummary(
            $"ZALDEREL — итог дня\n{snapshot.Checklist.WorkDate:dd.MM.yyyy}\n\n" + string.Join("\n\n", sections.Select(s => (s.Title.Length == 0 ? "" : s.Title + "\n") + string.Join("\n", s.Lines))),
            snapshot) + "\n";
    }
    /// <summary>
    /// A missing reading prints "нет замера". Values keep up to 28 decimals, whereas Render's local
    /// Climate rounds to two.
    /// </summary>
    internal static string ClimateText(ClimateSummaryReading? value) => value is null ? "нет замера" : value.TemperatureC.ToString("0.############################", CultureInfo.GetCultureInfo("ru-RU")) + " °C / " + value.HumidityPercent.ToString("0.############################", CultureInfo.GetCultureInfo("ru-RU")) + " %";
}
