/*
 * Supplies a location id fixed at construction. Guid.Empty throws in the constructor, so every
 * instance carries a non-empty location id.
 */
using ZALDEREL.Checklist.Application.Abstractions;

namespace ZALDEREL.Checklist.Application.Services;

public sealed class FixedCurrentLocationContext : ICurrentLocationContext
{
    public FixedCurrentLocationContext(Guid locationId)
    {
        if (locationId == Guid.Empty)
        {
            throw new ArgumentException("Идентификатор торговой точки не задан.", nameof(locationId));
        }

        LocationId = locationId;
    }

    public Guid LocationId { get; }
}
