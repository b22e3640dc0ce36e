namespace ZALDEREL.Checklist.Application.Services;

public sealed class InstallationTelemetryOptions
{
    public TimeSpan SuccessInterval { get; init; } = TimeSpan.FromMinutes(15);

    public TimeSpan RetryInterval { get; init; } = TimeSpan.FromMinutes(5);

    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How often the worker asks the coordinator; the coordinator itself decides whether a report is due.
    /// </summary>
    public TimeSpan LocalPollInterval { get; init; } = TimeSpan.FromSeconds(30);
}
