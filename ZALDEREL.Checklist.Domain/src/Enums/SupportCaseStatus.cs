/*
 * Support case states with explicit values; New, at 0, is the default.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum SupportCaseStatus
{
    New = 0,
    InProgress = 1,
    Closed = 2
}
