/*
 * Decides which brand profile is active and publishes it into the WPF application: theme, Brand.*
 * resources, tray icon path and the BrandChanged event. InitializeAsync chooses the starting
 * profile: built-in defaults when organization branding is off, otherwise the last cached active
 * profile, with a default fallback. ApplyAsync handles a profile received for an organization.
 * Both end in ApplyProfileAsync. Asset references are either built-in ids mapped to pack URIs or
 * relative paths resolved under a cache root.
 */
using System.Windows.Media.Imaging;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Branding;
using ZALDEREL.Checklist.Contracts.Branding;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Branding;

public sealed class BrandService : IBrandService, IBrandProfileSink
{
    private readonly IBrandCacheStore cache;
    private readonly IThemeService themeService;

    public BrandService(IBrandCacheStore cache, IThemeService themeService)
    {
        this.cache = cache;
        this.themeService = themeService;
        // Starts from the built-in defaults so CurrentBrand is set before InitializeAsync runs; no
        // resources are touched here.
        CurrentBrand = ProductBrandingDefaults.Create(null);
    }

    public BrandProfileContract CurrentBrand { get; private set; }

    public string CurrentThemeId => themeService.CurrentThemeId;

    /// <summary>
    /// Holds an absolute file path only for a file-based tray icon that resolved under the cache
    /// root; otherwise null.
    /// </summary>
    public string? CurrentTrayIconPath { get; private set; }

    public event EventHandler? BrandChanged;

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (!ProductProfiles.Current.AllowOrganizationBranding)
        {
            await ApplyProfileAsync(
                ProductBrandingDefaults.Create(null),
                rootPath: null,
                cancellationToken);
            return;
        }

        // The cache load sits outside the try, so its failures reach the caller; only the listed
        // failures while applying the cached profile fall back to defaults.
        var cached = await cache.LoadLastActiveAsync(cancellationToken);
        if (cached is not null)
        {
            try
            {
                await ApplyProfileAsync(cached.Profile, cached.RootPath, cancellationToken);
                return;
            }
            catch (Exception exception) when (exception is IOException or
                InvalidOperationException or NotSupportedException)
            {
                // A damaged branding cache falls back to the built-in brand.
            }
        }

        await ApplyProfileAsync(
            BrandingDefaults.CreateProfile(),
            rootPath: null,
            cancellationToken);
    }

    public async Task ApplyAsync(
        Guid organizationId,
        BrandProfileContract profile,
        CancellationToken cancellationToken = default)
    {
        if (!ProductProfiles.Current.AllowOrganizationBranding)
        {
            return;
        }

        // Profiles that fail validation are ignored without any signal, and the validator is given
        // a single allowed theme id.
        var validation = BrandProfileValidator.Validate(profile, ["mirinor-dark"]);
        if (!validation.IsValid)
        {
            return;
        }

        CachedBrandProfile? activated;
        // An all-built-in profile needs no files, so it is staged with an empty asset map and
        // activated at once. A profile with file assets is applied only when the cache already
        // holds this organization's profile with the same BrandId and BrandVersion; otherwise
        // nothing changes.
        if (AllAssetsAreBuiltIn(profile))
        {
            activated = (await cache.StageAndActivateAsync(
                organizationId,
                profile,
                new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal),
                cancellationToken)).Activated;
        }
        else
        {
            var current = await cache.LoadForOrganizationAsync(
                organizationId,
                cancellationToken);
            activated = current?.Profile.BrandId == profile.BrandId &&
                current.Profile.BrandVersion == profile.BrandVersion ? current : null;
        }

        if (activated is not null)
        {
            await ApplyProfileAsync(
                activated.Profile,
                activated.RootPath,
                cancellationToken);
        }
    }

    private async Task ApplyProfileAsync(
        BrandProfileContract profile,
        string? rootPath,
        CancellationToken cancellationToken)
    {
        // Without a WPF application only CurrentBrand is recorded; resources, the tray path and
        // BrandChanged stay untouched.
        cancellationToken.ThrowIfCancellationRequested();
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            CurrentBrand = profile;
            return;
        }

        // Resource and theme changes must run on the UI thread, so they go through the dispatcher,
        // and CurrentBrand is assigned last, just before listeners are notified.
        await dispatcher.InvokeAsync(() =>
        {
            var app = System.Windows.Application.Current ??
                throw new InvalidOperationException("WPF application is unavailable.");
            var resources = app.Resources;
            themeService.Apply(profile.DefaultThemeId, profile.Palette?.Accent);

            resources["Brand.DisplayName"] = profile.DisplayName;
            resources["Brand.ShortDisplayName"] = profile.ShortDisplayName;
            resources["Brand.Tagline"] = profile.Tagline;
            resources["Brand.LogoFull"] = ResolveImage(profile.Assets.LogoAsset, rootPath);
            resources["Brand.LogoCompact"] = ResolveImage(
                profile.Assets.CompactLogoAsset, rootPath);
            resources["Brand.WindowIcon"] = ResolveImage(
                profile.Assets.WindowIconAsset, rootPath);
            resources["Brand.TrayIcon"] = ResolveImage(
                profile.Assets.TrayIconAsset, rootPath);
            CurrentTrayIconPath = ResolveFilePath(
                profile.Assets.TrayIconAsset, rootPath);
            CurrentBrand = profile;
            BrandChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    private static bool AllAssetsAreBuiltIn(BrandProfileContract profile) =>
        Enumerate(profile.Assets).All(BrandProfileValidator.IsBuiltInReference);

    /// <summary>
    /// A blank background is skipped, so it does not make AllAssetsAreBuiltIn false.
    /// </summary>
    private static IEnumerable<string> Enumerate(BrandAssetSetContract assets)
    {
        yield return assets.LogoAsset;
        yield return assets.CompactLogoAsset;
        yield return assets.WindowIconAsset;
        yield return assets.TrayIconAsset;
        if (!string.IsNullOrWhiteSpace(assets.BackgroundAsset))
        {
            yield return assets.BackgroundAsset;
        }
    }

    private static System.Windows.Media.ImageSource ResolveImage(
        string reference,
        string? rootPath)
    {
        Uri source;
        if (BrandProfileValidator.IsBuiltInReference(reference))
        {
            source = BuiltInUri(reference);
        }
        else
        {
            // A file reference that ResolveFilePath rejects throws here instead of producing an
            // empty image.
            var path = ResolveFilePath(reference, rootPath);
            source = new Uri(path ?? throw new InvalidOperationException(
                "Brand asset root is unavailable."), UriKind.Absolute);
        }

        // OnLoad reads the whole image during EndInit so no file handle stays open, and Freeze
        // makes the bitmap immutable so it can be shared across threads.
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = source;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static string? ResolveFilePath(string reference, string? rootPath)
    {
        if (BrandProfileValidator.IsBuiltInReference(reference) ||
            rootPath is null ||
            !BrandProfileValidator.IsSafeRelativeAssetPath(reference))
        {
            return null;
        }

        // The trailing separator stops a sibling such as C:\cache\brand2 from passing the prefix
        // test for C:\cache\brand. Example: root C:\cache\brand with img/logo.png gives
        // C:\cache\brand\img\logo.png, which is returned only if the file exists; a reference that
        // normalizes outside the root yields null.
        var root = Path.GetFullPath(rootPath);
        var separator = Path.DirectorySeparatorChar;
        var rootWithSeparator = root + separator;
        var candidate = Path.GetFullPath(Path.Combine(rootPath,
            reference.Replace('/', Path.DirectorySeparatorChar)));
        return candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) &&
            File.Exists(candidate)
                ? candidate
                : null;
    }

    private static Uri BuiltInUri(string reference)
    {
        // Known built-in ids map to resource paths in this assembly; the window and tray icon
        // share one image, and unknown ids throw.
        var relative = reference switch
        {
            "builtin://mirinor/logo-full" =>
                "Branding/BuiltIn/Mirinor/RuntimeAssets/logo-full-ui.png",
            "builtin://mirinor/logo-compact" =>
                "Branding/BuiltIn/Mirinor/RuntimeAssets/logo-compact-ui.png",
            "builtin://mirinor/window-icon" or "builtin://mirinor/tray-icon" =>
                "Branding/BuiltIn/Mirinor/RuntimeAssets/app-mark.png",
            "builtin://zalderel/logo" => "Assets/BrandLogo.png",
            "builtin://zalderel/mark" => "Assets/BrandMark.png",
            _ => throw new InvalidOperationException(
                "Unknown built-in brand asset '" + reference + "'."),
        };
        var assembly = typeof(BrandService).Assembly.GetName().Name;
        return new Uri("pack://application:,,,/" + assembly + ";component/" + relative);
    }
}
