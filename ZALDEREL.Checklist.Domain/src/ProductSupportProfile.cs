/*
 * Holds one product's support-contact settings as an immutable record, with one boolean switch per
 * support situation and one derived provider check.
 */
namespace ZALDEREL.Checklist.Domain;

public sealed record ProductSupportProfile(
    bool Enabled,
    string Provider,
    string ConfigurationKey,
    string DisplayName,
    string ButtonText,
    bool DiagnosticContextEnabled,
    bool Login,
    bool Onboarding,
    bool Owner,
    bool Employee,
    bool NetworkFailure,
    bool Suspended)
{
    /// <summary>
    /// The provider match ignores letter case, so "Telegram" also counts, and the result is false
    /// whenever Enabled is false.
    /// </summary>
    public bool UsesTelegram => Enabled && string.Equals(Provider, "telegram", StringComparison.OrdinalIgnoreCase);
}
