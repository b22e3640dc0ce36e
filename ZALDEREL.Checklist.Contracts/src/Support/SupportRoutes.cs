/*
 * Builds platform support URL paths, formatting identifiers with the D specifier, which gives
 * hyphenated 36-character GUID text.
 */
namespace ZALDEREL.Checklist.Contracts.Support;

public static class SupportRoutes
{
    public const string PlatformList = "/api/platform/support";

    public static string PlatformDetails(Guid id) =>
        $"/api/platform/support/{id:D}";

    public static string PlatformStatus(Guid id) =>
        $"/api/platform/support/{id:D}/status";
}
