/*
 * Immutable record of an attempt count and time limits; no values are range-checked.
 */
namespace ZALDEREL.Checklist.Application.Services;

public sealed record StoreBootstrapRetryOptions(
    int MaximumAttempts,
    TimeSpan AttemptTimeout,
    TimeSpan TotalBudget,
    TimeSpan SecondAttemptDelay,
    TimeSpan ThirdAttemptDelay,
    TimeSpan MaximumJitter)
{
    /// <summary>
    /// Three 30-second attempts exactly fill the 90-second budget before any delays are added.
    /// </summary>
    public static StoreBootstrapRetryOptions Default { get; } = new(
        MaximumAttempts: 3,
        AttemptTimeout: TimeSpan.FromSeconds(30),
        TotalBudget: TimeSpan.FromSeconds(90),
        SecondAttemptDelay: TimeSpan.FromSeconds(2),
        ThirdAttemptDelay: TimeSpan.FromSeconds(5),
        MaximumJitter: TimeSpan.FromMilliseconds(350));
}
