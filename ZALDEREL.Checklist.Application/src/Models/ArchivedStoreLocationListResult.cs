using System.Collections.Generic;
namespace ZALDEREL.Checklist.Application.Models
{
    /// <summary>
    /// Результат локального чтения архивных отделений одной торговой точки.
    /// </summary>
    /// <param name="Status">Техническое состояние локального чтения без скрытия фактической ошибки.</param>
    /// <param name="StoreLocations">Локально сохранённые архивные отделения. Коллекция может быть пустой.</param>
    public sealed record ArchivedStoreLocationListResult(
        StoreLocationArchiveStatus Status,
        IReadOnlyList<ArchivedStoreLocation>? StoreLocations = null);
}
