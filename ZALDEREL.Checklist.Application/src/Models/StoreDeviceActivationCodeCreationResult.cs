/*
 * Pairs an activation-code creation status with an optional activation code that defaults to null.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record StoreDeviceActivationCodeCreationResult(
    StoreDeviceActivationCodeCreationStatus Status,
    StoreDeviceActivationCode? ActivationCode = null);
