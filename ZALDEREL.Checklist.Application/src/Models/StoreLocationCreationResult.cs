/*
 * Pairs a store-location creation status with the created location's identifier and name, which
 * default to null.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record StoreLocationCreationResult(
    StoreLocationCreationStatus Status,
    CreatedStoreLocation? StoreLocation = null);

public sealed record CreatedStoreLocation(Guid Id, string Name);
