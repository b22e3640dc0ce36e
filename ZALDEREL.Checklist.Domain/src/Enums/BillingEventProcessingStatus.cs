/*
 * Processing states for a billing event; Received, at 0, is the default.
 */
namespace ZALDEREL.Checklist.Domain.Enums;

public enum BillingEventProcessingStatus
{
    Received = 0,
    Processed = 1,
    Ignored = 2,
    Failed = 3
}
