namespace ZALDEREL.Checklist.Contracts.Branding;

/// <summary>
/// Canonical built-in Mirinor tokens. This class is intentionally
/// Windows-independent so any future mobile/web client can reuse it.
/// </summary>
public static class BrandContractDefaults
{
    /// <summary>
    /// Constants are copied into consuming assemblies at compile time, so any changed value needs
    /// those clients rebuilt.
    /// </summary>
    public const string BrandId = "mirinor-default";
    public const long BrandVersion = 1;
    public const string ThemeId = "mirinor-dark";

    public const string DisplayName = "Чекнул";
    public const string Tagline = "Дела под контролем";

    /// <summary>
    /// Hex RGB string with six digits after the hash.
    /// </summary>
    public const string Accent = "#FFC000";

    public const string FullLogo = "builtin://mirinor/logo-full";
    public const string CompactLogo = "builtin://mirinor/logo-compact";
    public const string WindowIcon = "builtin://mirinor/window-icon";
    public const string TrayIcon = "builtin://mirinor/tray-icon";
}
