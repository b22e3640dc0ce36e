/*
 * Describes what a new owner submits to register an organization, including consent flags and
 * legal document versions.
 */
namespace ZALDEREL.Checklist.Contracts.Authentication;

/// <summary>
/// Only the first five values are required; the others default to null or false.
/// </summary>
public sealed record OwnerRegistrationRequest(
    string OrganizationDisplayName,
    string Login,
    string? Email,
    string Password,
    string PasswordConfirmation,
    string? ProductId = null,
    string? OwnerDisplayName = null,
    bool PersonalDataConsentAccepted = false,
    bool TermsAccepted = false,
    bool MarketingConsentAccepted = false,
    string? TermsVersion = null,
    string? PrivacyPolicyVersion = null,
    string? PersonalDataConsentVersion = null,
    bool PrivacyPolicyAcknowledged = false);
