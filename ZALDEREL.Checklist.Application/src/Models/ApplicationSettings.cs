/*
 * Immutable settings record whose property initializers supply the defaults that Default is built
 * from.
 */
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.Application.Models;

public sealed record ApplicationSettings
{
    public const int CurrentSettingsVersion = 2;

    public static ApplicationSettings Default { get; } = new();

    public int SettingsVersion { get; init; } = CurrentSettingsVersion;

    /// <summary>
    /// Defaults to true except when BuildProfile.IsUat is true.
    /// </summary>
    public bool StartWithWindows { get; init; } = !BuildProfile.IsUat;

    public string ThemeId { get; init; } = "mirinor-dark";
}
