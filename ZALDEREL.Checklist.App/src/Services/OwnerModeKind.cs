/*
 * Owner modes, where None is the enum's default value.
 */
namespace ZALDEREL.Checklist.App.Services;

public enum OwnerModeKind
{
    None,
    OnlineOwner,
    LocalOwner
}
