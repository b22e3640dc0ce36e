using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface IOwnerPinService
{
    bool IsAdministrativeSessionUnlocked { get; }

    Task<OwnerPinState> GetStateAsync(CancellationToken cancellationToken = default);

    Task<OwnerPinResult> CreatePinAsync(string pin, string confirmation, CancellationToken cancellationToken = default);

    Task<OwnerPinResult> UnlockAsync(string pin, CancellationToken cancellationToken = default);

    Task<OwnerPinResult> ChangePinAsync(string currentPin, string newPin, string confirmation, CancellationToken cancellationToken = default);

    /// <summary>
    /// Extends the unlocked administrative session from now.
    /// </summary>
    void RecordAdministrativeActivity();

    void Lock();

    Task<bool> RefreshOrganizationVerifierAsync(CancellationToken cancellationToken = default);
}
