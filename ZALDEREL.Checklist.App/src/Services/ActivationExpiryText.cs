/*
 * Converts the expiry instant to the given time zone and formats it for display, offset included.
 */
namespace ZALDEREL.Checklist.App.Services;

public static class ActivationExpiryText
{
    public static string Format(DateTimeOffset expiresAtUtc, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTime(expiresAtUtc, zone);
        return $"Действует до: {local:dd.MM.yyyy HH:mm:ss zzz} (местное время)";
    }
}
