/*
 * Reads version text from the executing assembly's attributes once, at type initialization, and
 * derives display strings from it. The informational version, cut at any '+' metadata suffix,
 * feeds both the public major.minor.build label and the test label used in UAT builds.
 */
using System.Reflection;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// Возвращает версию сборки приложения.
/// </summary>
public static class ApplicationVersionInfo
{
    public static string Version { get; } = GetInformationalVersion();
    /// <summary>
    /// Must stay below Version: static initializers run in declaration order, and the non-UAT path
    /// reads Version through PublicDisplayText, which would still be null if this line came first.
    /// </summary>
    public static string DisplayText { get; } = BuildDisplayText(Version);
    public static string PublicReleaseVersion => PublicVersion(Version) ?? "?";
    public static string BuildRevision =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version is { } text &&
        System.Version.TryParse(text, out var version)
            ? version.Revision.ToString()
            : "0";
    public static string PublicDisplayText => FormatPublicVersion(Version);

    public static string FormatPublicVersion(string version) =>
        PublicVersion(version) is { } publicVersion
            ? "Версия " + publicVersion
            : "Версия неизвестна";

    /// <summary>
    /// Drops any '-' or '+' suffix before parsing, so "1.4.2-beta+abc" gives "1.4.2"; unparsable
    /// text gives null and the callers fall back to "?" or the unknown-version label.
    /// </summary>
    private static string? PublicVersion(string version)
    {
        var releasePart = version.Split('-', '+')[0];
        if (!System.Version.TryParse(releasePart, out var parsed))
            return null;

        // A two-part version has Build -1, so "1.4" is shown as "1.4.0".
        return $"{parsed.Major}.{parsed.Minor}.{Math.Max(0, parsed.Build)}";
    }

    private static string GetInformationalVersion() =>
        Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
            .Split('+', 2)[0]
        ?? "неизвестная версия";

    private static string BuildDisplayText(string version)
    {
        if (!BuildProfile.IsUat)
            return PublicDisplayText;

        return $"{ProductProfiles.Current.Name} {version} / TEST";
    }
}
