/*
 * Provides fixed UAT constants and flags, plus folder, instance and startup names that are read
 * from ProductProfiles.Current on each access rather than cached.
 */
namespace ZALDEREL.Checklist.Domain;

/// <summary>Compile-time product profile. Consumer builds must not contain internal production addresses or tools.</summary>
public static class BuildProfile
{
    public const string UatBackendAddress = "http://127.0.0.1:51874";
    public const string UatActivationCodeEnvironmentVariable = "ZALDEREL_UAT_ACTIVATION_CODE";
    public const string UatPrepareOnlyEnvironmentVariable = "ZALDEREL_UAT_PREPARE_ONLY";
    /// <summary>
    /// Both UAT flags are constant false, so any code branching on them always takes the non-UAT
    /// path.
    /// </summary>
    public static bool IsUat => false;
    public static bool IsMirinorVisualUat => false;
    public static string DataFolderName => ProductProfiles.Current.DataFolder;
    public static string InstanceKey => ProductProfiles.Current.InstanceKey;
    public static string StartupValueName => ProductProfiles.Current.StartupValueName;
}
