namespace ZALDEREL.Checklist.Contracts.Platform;

/// <summary>Филиал (торговая точка) в снимке организации.</summary>
public sealed record PlatformStoreLocationRow(Guid Id, string Name, bool IsActive);

/// <summary>Назначение организации и статус подписки — сводка для списка /platform.</summary>
public sealed record PlatformCustomerRow(
    Guid AccountId,
    string Email,
    string DisplayName,
    DateTime RegisteredAtUtc,
    bool AccountActive,
    DateTime? EmailVerifiedAtUtc,
    string RegistrationState,
    Guid? OrganizationId,
    string? OrganizationName,
    int StoreLocationCount,
    string? Plan,
    string? AccessStatus,
    string? EntitlementStatus,
    bool AccessAllowed,
    DateTime? TrialStartUtc,
    DateTime? TrialEndUtc,
    DateTime? PaidThroughUtc,
    int? LicensedStoreLocations,
    DateTime? LastPaymentAtUtc,
    long? LastPaymentAmountMinor,
    string? LastPaymentCurrency,
    string? LastPaymentProvider,
    string? LastPaymentStatus,
    int PaymentRecordCount,
    long? LastOrderNumber,
    string? LastOrderStatus,
    string? ProviderInvoiceId,
    string? LastPaymentError);
