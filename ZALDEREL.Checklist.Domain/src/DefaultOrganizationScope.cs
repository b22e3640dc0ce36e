using System;

namespace ZALDEREL.Checklist.Domain;

/// <summary>Fixed IDs keep the pre-created organization and location stable across restores.</summary>
public static class DefaultOrganizationScope
{
    public const string DefaultOrganizationName = "ZALDEREL";
    public const string DefaultLocationName = "Новороссийск";
    /// <summary>
    /// Keep these GUIDs unchanged so the pre-created records keep the same IDs across restores.
    /// </summary>
    public static readonly Guid DefaultZalderelOrganizationId = Guid.Parse("9f4e9d2a-6e17-4d1d-a119-534b39a6d2a1");
    public static readonly Guid DefaultNovorossiyskLocationId = Guid.Parse("c64939db-bf9b-4e33-9029-3d306e7f4c01");
}
