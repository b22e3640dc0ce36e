namespace ZALDEREL.Checklist.Application.Models;

// Second copies of RuntimePrincipalType and OnlineStoreLocation, moved out of OfflineModels.cs and
// left out of the build: the copies in RuntimePrincipalType.cs and ApplicationAdministrationModels.cs
// are the ones every construction site fits (see README).

public enum RuntimePrincipalType
{
    /// <summary>
    /// Zero is the enum default, so an unset PrincipalType reads as None.
    /// </summary>
    None = 0,
    User = 1,
    StoreDevice = 2,
    Admin = 3
}

public sealed record OnlineStoreLocation(
    Guid Id,
    string Code,
    string Name);
