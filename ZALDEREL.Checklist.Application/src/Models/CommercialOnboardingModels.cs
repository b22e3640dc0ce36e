/*
 * Records which commercial onboarding steps are done, such as email verification, organization,
 * store location, owner PIN and completion, along with the gateway result around that state.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record CommercialOnboardingState(
    string ProductId,
    string Email,
    bool EmailVerified,
    bool OrganizationCreated,
    string? OrganizationName,
    bool StoreLocationCreated,
    Guid? StoreLocationId,
    string? StoreLocationName,
    bool OwnerPinConfigured,
    DateTimeOffset? TrialEndsAtUtc,
    int LicensedStoreLocationCount,
    bool Completed);

/// <summary>
/// State and Message default to null, so a result can be built from the status alone.
/// </summary>
public sealed record CommercialOnboardingGatewayResult(
    CommercialOnboardingGatewayStatus Status,
    CommercialOnboardingState? State = null,
    string? Message = null);
