/*
 * Carries an error code and message for a failed owner registration.
 */
namespace ZALDEREL.Checklist.Contracts.Authentication;

public sealed record OwnerRegistrationErrorResponse(string Code, string Message);
