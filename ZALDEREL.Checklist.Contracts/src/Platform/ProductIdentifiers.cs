/*
 * String constants for product ids, plus a check that accepts only these three values.
 */
namespace ZALDEREL.Checklist.Contracts.Platform;

/// <summary>請求窄契約可加入 productId；舊客戶端省略視為 <see cref="Unknown"/>。</summary>
public static class ProductIdentifiers
{
    public const string Unknown = "unknown";
    public const string Zalderel = "zalderel-checklist";

    public const string Mirinor = "mirinor";

    /// <summary>
    /// Matching is exact and case-sensitive, so null returns false.
    /// </summary>
    public static bool IsKnownOrLegacy(string? value) =>
        value is Unknown or Zalderel or Mirinor;
}
