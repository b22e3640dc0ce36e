namespace ZALDEREL.Checklist.Application.Models
{
    /// <summary>
    /// Агрегаты, которые видимая таблица должна показывать без локального сопоставления с ключом записи.
    /// </summary>
    /// <param name="Pending">Операции, ожидающие доставки.</param>
    /// <param name="Conflicts">Операции, ожидающие решения пользователя.</param>
    /// <param name="PermanentFailures">Операции, исчерпавшие эксплуатационные повторы без исправимого исхода.</param>
    /// <param name="ReadFailed">Локальное чтение не удалось; сводка не конкретизирует очередь.</param>
    public sealed record StoreSyncOutboxSummary(
        int Pending,
        int Conflicts,
        int PermanentFailures,
        bool ReadFailed = false)
    {
        /// <summary>Видимое следует обновить, когда локальное чтение не удалось или доставленные результаты содержат конфликт или постоянный отказ.</summary>
        public bool HasProblems => ReadFailed || Conflicts > 0 || PermanentFailures > 0;
    }
}
