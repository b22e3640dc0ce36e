using System;
using ZALDEREL.Checklist.Contracts.Sync;
namespace ZALDEREL.Checklist.Application.Models
{
    /// <summary>
    /// Mutation, ожидающая передачи с локально присвоенной устойчивой наблюдаемостью.
    /// </summary>
    /// <param name="OperationId">Глобальный идентификатор mutation.</param>
    /// <param name="StoreDeviceId">Устройство торговой точки, поставившее операцию.</param>
    /// <param name="StoreLocationId">Выбранное точное торговое отделение.</param>
    /// <param name="EntityId">Изменяемая сущность: выполнение, замер, задача, правило, настройки или внутренняя задача.</param>
    /// <param name="MutationType">Тип mutation.</param>
    /// <param name="Payload">Упакованная специфичная для сущности полезная нагрузка.</param>
    /// <param name="BaseServerRevision">Последняя увиденная версия, или null для создания.</param>
    /// <param name="CreatedAtUtc">Локальное время создания.</param>
    /// <param name="AttemptCount">Сколько попыток было сделано.</param>
    /// <param name="LastAttemptAtUtc">Локальное время последней попытки, или null.</param>
    /// <param name="Status">Точное устойчивое состояние.</param>
    /// <param name="LastErrorCode">Последний безопасный код ошибки или null.</param>
    public sealed record StoreSyncOutboxItem(
        Guid OperationId,
        Guid StoreDeviceId,
        Guid StoreLocationId,
        Guid EntityId,
        StoreSyncMutationType MutationType,
        string Payload,
        long? BaseServerRevision,
        DateTime CreatedAtUtc,
        int AttemptCount,
        DateTime? LastAttemptAtUtc,
        StoreSyncOutboxStatus Status,
        string? LastErrorCode);
}
