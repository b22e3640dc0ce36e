/*
 * Generic paged result holding the items alongside Total, Page and PageSize values.
 */
namespace ZALDEREL.Checklist.Contracts.Platform;

public sealed record PlatformPage<T>(
    IReadOnlyList<T> Items,
    int Total,
    int Page,
    int PageSize);
