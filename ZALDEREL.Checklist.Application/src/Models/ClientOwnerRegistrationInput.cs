/*
 * Carries an owner's registration form: organization name, login, email, and password with its
 * confirmation. It also holds an optional product and owner name, and four consent flags that
 * default to false when omitted.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record ClientOwnerRegistrationInput(
    string OrganizationDisplayName,
    string Login,
    string Email,
    string Password,
    string PasswordConfirmation,
    string? ProductId = null,
    string? OwnerDisplayName = null,
    bool PersonalDataConsentAccepted = false,
    bool TermsAccepted = false,
    bool MarketingConsentAccepted = false,
    bool PrivacyPolicyAcknowledged = false);
