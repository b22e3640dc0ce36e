/*
 * Pairs a brand profile with the root path that goes with it.
 */
using ZALDEREL.Checklist.Contracts.Branding;

namespace ZALDEREL.Checklist.Application.Abstractions;

public sealed record CachedBrandProfile(BrandProfileContract Profile, string RootPath);
