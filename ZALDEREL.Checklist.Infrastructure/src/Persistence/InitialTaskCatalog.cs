/*
 * Builds seed task definitions from the shared Domain template, with an empty location ID,
 * unchanged template IDs and the template's fixed catalog timestamp.
 */
using ZALDEREL.Checklist.Domain.Entities;
using ZALDEREL.Checklist.Domain.Templates;

namespace ZALDEREL.Checklist.Infrastructure.Persistence;

// Делегирует первичный каталог общему шаблону Domain.
internal static class InitialTaskCatalog
{
    public static IReadOnlyList<TaskDefinition> Create() => ZalderelProductionTemplate.CreateTaskDefinitions(
        Guid.Empty,
        templateId => templateId,
        ZalderelProductionTemplate.OriginalTaskCatalogTimestampUtc);
}
