/*
 * Reports an owner registration outcome, with an optional online session and message; Succeeded is
 * true only for Success.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record ClientOwnerRegistrationResult(
    ClientOwnerRegistrationStatus Status,
    OnlineSession? Session = null,
    string? Message = null)
{
    public bool Succeeded => Status == ClientOwnerRegistrationStatus.Success;
}
