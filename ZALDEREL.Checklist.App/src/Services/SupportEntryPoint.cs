/*
 * Support entry points, where Login is the default value.
 */
namespace ZALDEREL.Checklist.App.Services;

public enum SupportEntryPoint
{
    Login,
    Onboarding,
    Owner,
    Employee,
    NetworkFailure,
    Suspended
}
