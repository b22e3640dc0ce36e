/*
 * Records for issuing a device activation code with its expiry, and for sending one back.
 */
namespace ZALDEREL.Checklist.Contracts.DeviceProvisioning;

public sealed record StoreDeviceActivationCodeResponse(
    string ActivationCode,
    DateTimeOffset ExpiresAtUtc);

public sealed record StoreDeviceActivationRequest(
    string ActivationCode);
