/*
 * Request and response records for creating a store location; the response adds a Guid id to the
 * name.
 */
namespace ZALDEREL.Checklist.Contracts.StoreLocations;

public sealed record CreateStoreLocationRequest(string Name);

public sealed record CreateStoreLocationResponse(Guid Id, string Name);
