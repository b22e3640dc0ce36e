/*
 * Personal data request states numbered 1 to 5, so the default 0 names no state.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum PersonalDataRequestStatus
{
    New = 1,
    InProgress = 2,
    PendingLegalReview = 3,
    Completed = 4,
    Rejected = 5
}
