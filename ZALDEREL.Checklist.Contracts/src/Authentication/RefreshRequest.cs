/*
 * Wraps the refresh token sent in a refresh request.
 */
namespace ZALDEREL.Checklist.Contracts.Authentication;

public sealed record RefreshRequest(string RefreshToken);
