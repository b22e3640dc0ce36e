/*
 * Id and name pair describing an archived store location.
 */
namespace ZALDEREL.Checklist.Contracts.StoreLocations;

public sealed record ArchivedStoreLocationResponse(Guid Id, string Name);
