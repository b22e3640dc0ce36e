/*
 * Contract to read owner PIN state, authorize a reset with a service PIN, and set a new owner PIN
 * from the new value plus its confirmation.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface IServicePinResetService
{
    Task<OwnerPinState> GetStateAsync(
        CancellationToken cancellationToken = default);

    Task<OwnerPinResult> AuthorizeResetAsync(
        string servicePin,
        CancellationToken cancellationToken = default);

    Task<OwnerPinResult> ResetOwnerPinAsync(
        string newPin,
        string confirmation,
        CancellationToken cancellationToken = default);
}
