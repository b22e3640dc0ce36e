using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// The administrative change is saved locally, but the server has not
/// confirmed it yet.
/// </summary>
public sealed class PendingAdministrativeMutationException : Exception
{
    /// <summary>
    /// EntityId names the entity saved locally, so the caller can retry its save. The inner
    /// exception keeps the original failure.
    /// </summary>
    public PendingAdministrativeMutationException(Guid entityId, Exception inner)
        : base("Изменение сохранено локально. Подтверждение сервера не получено. Повторите сохранение после восстановления связи.", inner)
    {
        EntityId = entityId;
    }

    public Guid EntityId { get; }
}
