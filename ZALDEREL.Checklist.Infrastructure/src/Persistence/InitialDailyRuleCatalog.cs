/*
 * Builds the seed daily rules from the shared Domain template, with an empty location ID,
 * unchanged template IDs and the current UTC time.
 */
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Templates;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

// Делегирует первичный каталог общему шаблону Domain.
internal static class InitialDailyRuleCatalog
{
    public static IReadOnlyList<DailyRule> Create() => ZalderelProductionTemplate.CreateDailyRules(
        Guid.Empty,
        templateId => templateId,
        DateTime.UtcNow);
}
