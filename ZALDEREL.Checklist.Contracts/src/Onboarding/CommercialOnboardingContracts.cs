namespace ZALDEREL.Checklist.Contracts.Onboarding;

/// <summary>
/// Summary of the onboarding state for the authenticated user and product.
/// </summary>
public sealed record CommercialOnboardingStateResponse(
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

/// <summary>Minimum onboarding organization payload.</summary>
public sealed record CreateOnboardingOrganizationRequest(string Name);

/// <summary>Minimum onboarding store location payload.</summary>
public sealed record CreateOnboardingStoreLocationRequest(string Name);

/// <summary>Onboarding error payload.</summary>
public sealed record CommercialOnboardingErrorResponse(string Code, string Message);
