/*
 * Direction of a support message; ClientToSupport, at 0, is the default.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum SupportMessageDirection
{
    ClientToSupport = 0,
    SupportToClient = 1,
    System = 2
}
