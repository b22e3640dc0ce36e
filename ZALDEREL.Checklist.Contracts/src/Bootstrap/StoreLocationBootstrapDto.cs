/*
 * Immutable record describing one store location; UtcOffsetMinutes defaults to 180 when omitted.
 */
namespace ZALDEREL.Checklist.Contracts.Bootstrap;

public sealed record StoreLocationBootstrapDto(
    Guid Id,
    string Name,
    bool IsActive,
    int DisplayOrder,
    long Revision,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    short UtcOffsetMinutes = 180);
