/*
 * Reports only the device-management status of a revoke attempt.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record StoreDeviceRevokeResult(StoreDeviceManagementStatus Status);
