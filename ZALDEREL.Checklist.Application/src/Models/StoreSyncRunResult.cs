namespace ZALDEREL.Checklist.Application.Models
{
    /// <summary>
    /// Сводка для наблюдаемости одного запуска передачи.
    /// </summary>
    /// <param name="Submitted">Готовые mutation, отправленные этим запуском.</param>
    /// <param name="Applied">Изменения, сервер принял или распознал.</param>
    /// <param name="Conflicts">Ожидающие явного решения пользователя.</param>
    /// <param name="Rejected">Неисправимые общие отказы.</param>
    /// <param name="Deferred">Операции, ожидающие более позднюю политическую микровыборку доступа к отделению.</param>
    /// <param name="FailureStatus">Нетрансферный исход, без которого запуск не мог продвинуться.</param>
    public sealed record StoreSyncRunResult(
        int Submitted,
        int Applied,
        int Conflicts,
        int Rejected,
        bool Deferred,
        StoreSyncGatewayStatus? FailureStatus = null);
}
