using System;
using System.Collections.Generic;
using ZALDEREL.Checklist.Contracts.Sync;
namespace ZALDEREL.Checklist.Application.Models
{
    /// <summary>
    /// Результат попытки передачи одной серверной партии.
    /// </summary>
    /// <param name="Status">Точный исход.</param>
    /// <param name="Items">Полученное подтверждение, когда статус равен <see cref="StoreSyncGatewayStatus.Success"/>.</param>
    /// <param name="DeferredOperationIds">Операции, отложенные до более поздней авторизационной микровыборки.</param>
    public sealed record StoreSyncGatewayResult(
        StoreSyncGatewayStatus Status,
        IReadOnlyList<StoreSyncPushItemResultDto>? Items = null,
        IReadOnlyList<Guid>? DeferredOperationIds = null);
}
