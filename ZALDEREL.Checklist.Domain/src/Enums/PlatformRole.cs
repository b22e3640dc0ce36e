/*
 * Platform-wide role with explicit values; None, at 0, is the default for an unset value.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum PlatformRole
{
    None = 0,
    PlatformAdministrator = 1
}
