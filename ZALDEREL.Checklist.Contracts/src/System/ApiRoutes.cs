/*
 * Holds the HTTP route strings shared by clients and server, along with the health and system-info
 * response records. Each "Pattern" constant is a server route template that constrains its
 * parameter with {…:guid}. Each matching static method builds the concrete path by formatting the
 * Guid with "D", the 36-character hyphenated form, which that constraint accepts. A pattern and
 * its builder have to keep the same literal segments, or built URLs won't hit the route.
 */
namespace ZALDEREL.Checklist.Contracts.System;

public static class ApiRoutes
{
    public const string Health = "/health";
    public const string Readiness = "/health/ready";
    public const string SystemInfo = "/api/system/info";

    public const string Login = "/api/auth/login";
    public const string OwnerRegistration = "/api/auth/register-owner";

    public const string RequestEmailVerification = "/api/account/email-verification/request";
    public const string ConfirmEmailVerification = "/api/account/email-verification/confirm";
    public const string RequestPasswordRecovery = "/api/auth/password-recovery/request";
    public const string ResetPassword = "/api/auth/password-recovery/reset";
    public const string Refresh = "/api/auth/refresh";
    public const string Logout = "/api/auth/logout";
    public const string CurrentSession = "/api/auth/me";
    public const string OnboardingState = "/api/onboarding/state";
    public const string OnboardingOrganization = "/api/onboarding/organization";
    public const string OnboardingStoreLocation = "/api/onboarding/store-location";
    public const string SupportAvailability = "/api/support/availability";
    public const string SupportSession = "/api/support/session";
    public const string TelegramSupportWebhook = "/api/support/telegram/webhook";
    /// <summary>
    /// The template takes {productId} without a type constraint, so any string segment matches.
    /// </summary>
    public const string TelegramSupportWebhookPattern = "/api/support/telegram/webhook/{productId}";
    /// <summary>
    /// Uri.EscapeDataString percent-encodes the id so it stays one path segment: "a/b" becomes
    /// "a%2Fb" and cannot add a segment or start a query string.
    /// </summary>
    public static string TelegramSupportWebhookFor(string productId) =>
        $"/api/support/telegram/webhook/{Uri.EscapeDataString(productId)}";

    public const string StoreLocations = "/api/store-locations";
    public const string ArchivedStoreLocations = "/api/store-locations/archived";
    public const string ArchiveStoreLocationPattern = "/api/store-locations/{locationId:guid}/archive";
    public const string RestoreStoreLocationPattern = "/api/store-locations/{locationId:guid}/restore";
    public const string InitialOwnerSetup = "/api/setup/owner";
    /// <summary>
    /// For example, a location Guid formats as
    /// "/api/store-locations/3f2504e0-4f89-11d3-9a0c-0305e82c3301/archive".
    /// </summary>
    public static string ArchiveStoreLocation(Guid locationId) => $"/api/store-locations/{locationId:D}/archive";
    public static string RestoreStoreLocation(Guid locationId) => $"/api/store-locations/{locationId:D}/restore";
    public const string StoreBootstrapPattern = "/api/store-locations/{locationId:guid}/bootstrap";
    public const string CreateDeviceActivationCodePattern =
        "/api/store-locations/{locationId:guid}/device-activation-codes";
    public const string ActivateDevice = "/api/device/activate";
    public const string DeviceSession = "/api/device/session";
    public const string CurrentDevice = "/api/device/me";
    public const string OwnerPinMetadata = "/api/owner/owner-pin";
    public const string DeviceOwnerPinVerifier = "/api/device/owner-pin/verifier";
    public const string DeviceOwnerPinVerify = "/api/device/owner-pin/verify";
    public const string RevokeStoreDevicePattern = "/api/store-devices/{deviceId:guid}/revoke";
    public const string StoreDevicesPattern = "/api/store-locations/{locationId:guid}/devices";
    /// <summary>
    /// Generic sync push route; the metrics-v1 route below is a separate endpoint under the same
    /// location.
    /// </summary>
    public const string StoreSyncPushPattern = "/api/store-locations/{locationId:guid}/sync/push";
    public const string StoreMetricSyncPushPattern =
        "/api/store-locations/{locationId:guid}/sync/metrics-v1/push";
    public static string StoreBootstrap(Guid locationId) => $"/api/store-locations/{locationId:D}/bootstrap";
    public static string CreateDeviceActivationCode(Guid locationId) =>
        $"/api/store-locations/{locationId:D}/device-activation-codes";
    public static string RevokeStoreDevice(Guid deviceId) => $"/api/store-devices/{deviceId:D}/revoke";
    public static string StoreDevices(Guid locationId) => $"/api/store-locations/{locationId:D}/devices";
    /// <summary>
    /// Builds the path that StoreSyncPushPattern matches.
    /// </summary>
    public static string StoreSyncPush(Guid locationId) => $"/api/store-locations/{locationId:D}/sync/push";
    public static string StoreMetricSyncPush(Guid locationId) =>
        $"/api/store-locations/{locationId:D}/sync/metrics-v1/push";
}

/// <summary>
/// ServerTimeUtc is a DateTimeOffset, so the offset travels with the value.
/// </summary>
public sealed record HealthResponse(string Status, DateTimeOffset ServerTimeUtc);

public sealed record ReadinessResponse(string Status, DateTimeOffset ServerTimeUtc);

/// <summary>
/// Capabilities defaults to null, so callers may build the record without it.
/// </summary>
public sealed record SystemInfoResponse(
    string Status,
    int ApiProtocolVersion,
    string ServerApplicationVersion,
    DateTimeOffset ServerTimeUtc,
    IReadOnlyList<string>? Capabilities = null);
