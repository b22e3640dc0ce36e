/*
 * Carries the identifier and name of an archived store location.
 */
namespace ZALDEREL.Checklist.Application.Models;

public sealed record ArchivedStoreLocation(Guid Id, string Name);
