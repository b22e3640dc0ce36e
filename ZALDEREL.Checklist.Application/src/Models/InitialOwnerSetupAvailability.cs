/*
 * Pairs a setup status with required and enabled flags, both defaulting false.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record InitialOwnerSetupAvailability(
    InitialOwnerSetupAvailabilityStatus Status,
    bool IsRequired = false,
    bool IsEnabled = false);
