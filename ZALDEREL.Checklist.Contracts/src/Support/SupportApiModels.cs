/*
 * Records for checking support availability, requesting a support session with consent and
 * optional identifiers, and returning its link and expiry.
 */
namespace ZALDEREL.Checklist.Contracts.Support;

public sealed record SupportAvailabilityResponse(
    bool   Enabled,
    string? PublicBotUrl,
    bool   DiagnosticSessionsEnabled);

public sealed record CreateSupportSessionRequest(
    string       ProductId,
    string       AppVersion,
    bool         DiagnosticConsent,
    Guid?        InstallationId   = null,
    string?      InstallationType = null,
    Guid?        StoreLocationId  = null);

public sealed record SupportSessionResponse(
    string       DeepLink,
    string       PublicBotUrl,
    DateTimeOffset ExpiresAtUtc);
