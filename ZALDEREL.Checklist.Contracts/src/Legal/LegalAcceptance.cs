/*
 * Records for a legal acceptance request and a status response giving current document versions
 * and acceptance timestamps.
 */
namespace ZALDEREL.Checklist.Contracts.Legal;

/// <summary>
/// Only the first two flags lack defaults; omitted marketing and privacy flags become false and
/// versions become null.
/// </summary>
public sealed record LegalAcceptanceRequest(
    bool PersonalDataConsentAccepted,
    bool TermsAccepted,
    bool MarketingConsentAccepted = false,
    bool PrivacyPolicyAcknowledged = false,
    string? TermsVersion = null,
    string? PrivacyPolicyVersion = null);

public sealed record LegalAcceptanceStatusResponse(
    string TermsVersion,
    string PrivacyPolicyVersion,
    string PersonalDataConsentVersion,
    bool MandatoryAcceptanceCurrent,
    string? MarketingConsentVersion,
    DateTimeOffset? AcceptedAtUtc,
    DateTimeOffset? MarketingConsentAtUtc,
    DateTimeOffset? MarketingConsentRevokedAtUtc);
