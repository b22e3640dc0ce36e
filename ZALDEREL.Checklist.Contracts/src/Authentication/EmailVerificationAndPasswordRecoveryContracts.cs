/*
 * Immutable records carrying the request and response data for confirming an email verification
 * code and for requesting and completing a password reset.
 */
using System;

namespace ZALDEREL.Checklist.Contracts.Authentication;

public sealed record ConfirmEmailVerificationRequest(string Code);

/// <summary>
/// EmailVerifiedAtUtc defaults to null, so it can be omitted.
/// </summary>
public sealed record ConfirmEmailVerificationResponse(string Status, string Message, DateTimeOffset? EmailVerifiedAtUtc = null);

public sealed record PasswordRecoveryRequest(string Email);

public sealed record PasswordRecoveryRequestResponse(string Message);

/// <summary>
/// The record does not check that NewPassword and PasswordConfirmation match.
/// </summary>
public sealed record PasswordResetRequest(string Email, string Code, string NewPassword, string PasswordConfirmation);

public sealed record PasswordResetResponse(string Status, string Message);
