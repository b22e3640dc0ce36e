using System.Buffers.Binary;
using System.Globalization;
using System.Text.RegularExpressions;
using ZALDEREL.Checklist.Contracts.Branding;

namespace ZALDEREL.Checklist.Application.Branding;

/// <summary>
/// Result is valid exactly when the error list is empty.
/// </summary>
public sealed record BrandValidationResult(IReadOnlyList<string> Errors)
{
    /// <summary>
    /// One shared instance with an empty list, so callers can return it without allocating.
    /// </summary>
    public static BrandValidationResult Success { get; } = new([]);
    public bool IsValid => Errors.Count == 0;
}

public static partial class BrandProfileValidator
{
    public const long MaximumAssetBytes = 5L * 1024L * 1024L;
    /// <summary>
    /// Upper bound for each image side, checked by DimensionsAreSafe; the range is 1 to 8192
    /// inclusive.
    /// </summary>
    public const int MaximumImageDimension = 8192;
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg" };

    public static BrandValidationResult Validate(
        BrandProfileContract? profile,
        IEnumerable<string>? supportedThemeIds = null)
    {
        var errors = new List<string>();
        // A null profile yields a single error and skips every other check, since each check reads
        // profile members.
        if (profile is null)
        {
            errors.Add("Brand manifest is missing.");
            return new(errors);
        }

        if (!BrandIdPattern().IsMatch(profile.BrandId ?? string.Empty))
            errors.Add("BrandId must contain only lowercase letters, digits and hyphens.");
        if (profile.BrandVersion < 1)
            errors.Add("BrandVersion must be at least 1.");
        Required(profile.DisplayName, 100, nameof(profile.DisplayName), errors);
        Required(profile.ShortDisplayName, 60, nameof(profile.ShortDisplayName), errors);
        Required(profile.Tagline, 200, nameof(profile.Tagline), errors);
        if (!ThemeIdPattern().IsMatch(profile.DefaultThemeId ?? string.Empty))
            errors.Add("DefaultThemeId has invalid syntax.");
        // Only runs when the caller passes a list. The comparison is ordinal and case-sensitive,
        // so "Dark" does not match "dark".
        if (supportedThemeIds is not null && !supportedThemeIds.Contains(profile.DefaultThemeId, StringComparer.Ordinal))
            errors.Add($"Unsupported ThemeId '{profile.DefaultThemeId}'.");
        // default(DateTimeOffset) is the minimum value, so an unset timestamp is rejected.
        if (profile.UpdatedAtUtc == default)
            errors.Add("UpdatedAtUtc is required.");

        if (profile.Assets is null)
            errors.Add("Assets are required.");
        else
        {
            ValidateAssetReference(profile.Assets.LogoAsset, nameof(profile.Assets.LogoAsset), errors);
            ValidateAssetReference(profile.Assets.CompactLogoAsset, nameof(profile.Assets.CompactLogoAsset), errors);
            ValidateAssetReference(profile.Assets.WindowIconAsset, nameof(profile.Assets.WindowIconAsset), errors);
            ValidateAssetReference(profile.Assets.TrayIconAsset, nameof(profile.Assets.TrayIconAsset), errors);
            // The background is optional. Blank values are skipped, while the four assets above
            // report "is required" when blank.
            if (!string.IsNullOrWhiteSpace(profile.Assets.BackgroundAsset))
                ValidateAssetReference(profile.Assets.BackgroundAsset, nameof(profile.Assets.BackgroundAsset), errors);
            // Each key must itself be a valid asset reference, and each value must be 64 hex
            // characters in either case.
            if (profile.Assets.Sha256 is not null)
                foreach (var pair in profile.Assets.Sha256)
                {
                    ValidateAssetReference(pair.Key, "SHA-256 asset reference", errors);
                    if (!Sha256Pattern().IsMatch(pair.Value ?? string.Empty))
                        errors.Add($"Invalid SHA-256 for '{pair.Key}'.");
                }
        }

        // Colours are optional: a null Palette passes null, and ValidateColor ignores blank
        // values.
        ValidateColor(profile.Palette?.Accent, nameof(profile.Palette.Accent), errors);
        ValidateColor(profile.Palette?.SecondaryAccent, nameof(profile.Palette.SecondaryAccent), errors);
        ValidateOptionalHttpUrl(profile.SupportUrl, nameof(profile.SupportUrl), errors);
        // Only checks for an '@' and a length of at most 320 characters; any other form is
        // accepted.
        if (!string.IsNullOrWhiteSpace(profile.SupportEmail) &&
            (!profile.SupportEmail.Contains('@', StringComparison.Ordinal) || profile.SupportEmail.Length > 320))
            errors.Add("SupportEmail is invalid.");
        return new(errors);
    }

    public static bool IsBuiltInReference(string value) =>
        value.StartsWith("builtin://", StringComparison.Ordinal);

    public static bool IsSafeRelativeAssetPath(string? value)
    {
        // Rejects absolute paths, backslashes, NUL and colons before splitting, so only
        // forward-slash relative paths reach the part checks.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 240 ||
            Path.IsPathRooted(value) || value.Contains('\\', StringComparison.Ordinal) ||
            value.Contains('\0') || value.Contains(':')) return false;
        // Empty entries are dropped, so "img//logo.png" becomes ["img", "logo.png"] and is
        // accepted.
        var parts = value.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // "." and ".." would match the character pattern on their own, so they are excluded
        // explicitly.
        if (parts.Length == 0 || parts.Any(part => part is "." or ".." || !SafeFilePartPattern().IsMatch(part)))
            return false;
        // Only the last segment's extension counts, case-insensitively. For example,
        // "img/Logo.PNG" gives ".PNG", which is in the set.
        return SupportedExtensions.Contains(Path.GetExtension(parts[^1]));
    }

    /// <summary>Reads image dimensions only from PNG IHDR and JPEG SOF0–SOF3 headers, bounded by file length.</summary>
    public static bool TryReadImageDimensions(
        ReadOnlySpan<byte> content,
        string extension,
        out int width,
        out int height)
    {
        // Failure paths leave both outputs at zero.
        width = height = 0;
        // 24 bytes is the minimum that holds the PNG height field, which ends at byte 24.
        if (content.Length < 24) return false;
        if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
            if (!content[..8].SequenceEqual(signature)) return false;
            // In the PNG layout, the signature (8 bytes), chunk length (4) and chunk type (4) come
            // first, so width starts at byte 16 and height at byte 20.
            width = ReadBigEndianInt32(content[16..20]);
            height = ReadBigEndianInt32(content[20..24]);
            return DimensionsAreSafe(width, height);
        }
        if (!extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) &&
            !extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)) return false;
        // A JPEG must open with the FF D8 start marker.
        if (content[0] != 0xFF || content[1] != 0xD8) return false;
        var cursor = 2;
        // The bound keeps every read below in range: after the two increments, the furthest read
        // is the old cursor + 8.
        while (cursor + 8 < content.Length)
        {
            // Bytes that are not FF are skipped one at a time until a marker prefix is found.
            if (content[cursor++] != 0xFF) continue;
            var marker = content[cursor++];
            // D8 and D9 carry no length field, so scanning continues right after them.
            if (marker is 0xD8 or 0xD9) continue;
            // The segment length is big-endian and includes its own two bytes. For example, for FF
            // E0 00 10 at offset 2, the cursor sits at 4, the length is 16, and the next marker is
            // read at 20.
            var length = (content[cursor] << 8) | content[cursor + 1];
            if (length < 2 || cursor + length > content.Length) return false;
            if (marker is 0xC0 or 0xC1 or 0xC2 or 0xC3)
            {
                // SOF layout after the length: a precision byte at cursor + 2, height at +3..+4,
                // then width at +5..+6.
                height = (content[cursor + 3] << 8) | content[cursor + 4];
                width = (content[cursor + 5] << 8) | content[cursor + 6];
                return DimensionsAreSafe(width, height);
            }
            cursor += length;
        }
        return false;
    }

    /// <summary>
    /// A first byte of 0x80 or higher gives a negative int, which DimensionsAreSafe then rejects.
    /// </summary>
    private static int ReadBigEndianInt32(ReadOnlySpan<byte> bytes) =>
        (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
    private static bool DimensionsAreSafe(int width, int height) =>
        width is > 0 and <= MaximumImageDimension && height is > 0 and <= MaximumImageDimension;

    private static void ValidateAssetReference(string? value, string name, List<string> errors)
    {
        // At most one error is added per reference, because each failing branch returns.
        if (string.IsNullOrWhiteSpace(value)) { errors.Add($"{name} is required."); return; }
        if (value.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith(@"\\", StringComparison.Ordinal) || value.Contains("..", StringComparison.Ordinal))
        {
            errors.Add($"{name} contains a forbidden path."); return;
        }
        if (IsBuiltInReference(value))
        {
            if (!BuiltInReferencePattern().IsMatch(value)) errors.Add($"{name} contains an invalid built-in reference.");
            return;
        }
        // Anything that is not built-in must pass IsSafeRelativeAssetPath.
        if (!IsSafeRelativeAssetPath(value)) errors.Add($"{name} must be a safe relative PNG or JPEG path.");
    }

    private static void ValidateColor(string? value, string name, List<string> errors)
    {
        if (!string.IsNullOrWhiteSpace(value) && !ColorPattern().IsMatch(value))
            errors.Add($"{name} must be #RRGGBB.");
    }

    private static void ValidateOptionalHttpUrl(string? value, string name, List<string> errors)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
            errors.Add($"{name} must be an HTTPS URL without embedded credentials.");
    }

    private static void Required(string? value, int maxLength, string name, List<string> errors)
    {
        // Blank and over-long values share one message, which states the limit.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maxLength)
            errors.Add($"{name} is required and must not exceed {maxLength.ToString(CultureInfo.InvariantCulture)} characters.");
    }

    /// <summary>
    /// 1 to 64 lowercase letters, digits or hyphens that start and end with a letter or digit. For
    /// example, "a" passes and "a-" fails.
    /// </summary>
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?$")] private static partial Regex BrandIdPattern();
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,62}[a-z0-9])?$")] private static partial Regex ThemeIdPattern();
    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")] private static partial Regex ColorPattern();
    [GeneratedRegex("^[0-9A-Fa-f]{64}$")] private static partial Regex Sha256Pattern();
    [GeneratedRegex("^[A-Za-z0-9._-]+$")] private static partial Regex SafeFilePartPattern();
    [GeneratedRegex("^builtin://[a-z0-9-]+/[a-z0-9-]+$")] private static partial Regex BuiltInReferencePattern();
}
