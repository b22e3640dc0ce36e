/*
 * Immutable records for authentication results: either an error message or access and refresh
 * tokens, each with its expiry time.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALDEREL.Checklist.Contracts.Authentication;
public sealed record AuthenticationErrorResponse(string Error);
public sealed record AuthenticationTokenResponse(
    string TokenType,
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc);
