/*
 * Pairs a device-management status with an optional device list, in which each device also exposes
 * a short display identifier.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record StoreDeviceListResult(
    StoreDeviceManagementStatus Status,
    IReadOnlyList<OwnerStoreDevice>? Devices = null);

public sealed record OwnerStoreDevice(
    Guid StoreDeviceId,
    bool IsActive,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc)
{
    /// <summary>
    /// Takes the first eight hex digits of the GUID's hyphen-free form and upper-cases them.
    /// </summary>
    public string MaskedId => StoreDeviceId.ToString("N")[..8].ToUpperInvariant();
}
