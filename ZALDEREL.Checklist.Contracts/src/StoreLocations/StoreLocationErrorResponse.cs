/*
 * Error body with a message and an optional code that defaults to null.
 */
namespace ZALDEREL.Checklist.Contracts.StoreLocations;

public sealed record StoreLocationErrorResponse(string Message, string? Code = null);
