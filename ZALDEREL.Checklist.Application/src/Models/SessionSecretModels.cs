/*
 * Parallel read outcomes for a secure session and a store device binding.
 */
namespace ZALDEREL.Checklist.Application.Models;

public enum SecureSessionReadStatus
{
    NotFound,
    Success,
    Corrupt
}

public enum SecureStoreDeviceBindingReadStatus
{
    NotFound,
    Success,
    Corrupt
}
