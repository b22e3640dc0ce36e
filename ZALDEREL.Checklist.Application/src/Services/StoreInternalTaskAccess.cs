using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain.Entities;

namespace ZALDEREL.Checklist.Application.Services;

/// <summary>
/// Who may add a one-time internal task: the store's own workplace (a store device, the offline
/// client, or the owner working it in delegated mode), while the internal-tasks module is on.
/// </summary>
public static class StoreInternalTaskAccess
{
    public const string DeniedMessage = "Внутренние задачи можно добавлять только на рабочем месте точки.";

    public static bool CanCreate(OnlineSession? session, StoreSettings settings, bool delegatedModeActive) =>
        settings.InternalTasksModuleEnabled
        && (delegatedModeActive || session is null || session.PrincipalType == RuntimePrincipalType.StoreDevice);
}
