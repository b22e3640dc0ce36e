/*
 * Personal data request kinds numbered 1 to 6, so the default 0 names no kind.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum PersonalDataRequestType
{
    Access = 1,
    Correction = 2,
    ConsentWithdrawal = 3,
    Restriction = 4,
    Deletion = 5,
    Export = 6
}
