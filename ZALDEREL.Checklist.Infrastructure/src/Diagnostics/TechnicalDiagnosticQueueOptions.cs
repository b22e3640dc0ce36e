namespace ZALDEREL.Checklist.Infrastructure.Diagnostics;

/// <summary>
/// The defaults are the registration's own fallbacks: 128 events, 7 days, 256 KiB, 60 s.
/// </summary>
public sealed class TechnicalDiagnosticQueueOptions
{
    public int MaximumEvents { get; init; } = 128;

    public TimeSpan Retention { get; init; } = TimeSpan.FromDays(7);

    public long MaximumFileBytes { get; init; } = 256 * 1024L;

    /// <summary>
    /// An event with the same code, component and operation inside this window is not kept again.
    /// </summary>
    public TimeSpan DeduplicationWindow { get; init; } = TimeSpan.FromSeconds(60);
}
