/*
 * Chooses the startup retry settings. When all five inputs match fixed expected values, it returns
 * a single 15-minute attempt inside a 16-minute budget, with no delays or jitter between attempts.
 * Any mismatch yields the default options.
 */
using System;
using ZALDEREL.Checklist.Application.Services;

namespace ZALDEREL.Checklist.App.Services;

internal static class LongWaitRetryDiagnosticOptions
{
    /// <summary>
    /// The product and both switch values must match exactly, while the user name is compared
    /// case-insensitively. The backend is compared through its normalized absolute form, so a null
    /// or relative address selects the defaults.
    /// </summary>
    internal static StoreBootstrapRetryOptions Resolve(
        string? product,
        string? windowsUser,
        Uri? backend,
        string? captureEnabled,
        string? longWaitEnabled)
        => product == "mirinor" &&
           string.Equals(windowsUser, "MirinorCrash08", StringComparison.OrdinalIgnoreCase) &&
           backend is not null &&
           backend.IsAbsoluteUri &&
           backend.AbsoluteUri == "http://127.0.0.1:51879/" &&
           captureEnabled == "1" &&
           longWaitEnabled == "1"
            ? new StoreBootstrapRetryOptions(
                MaximumAttempts: 1,
                AttemptTimeout: TimeSpan.FromMinutes(15),
                TotalBudget: TimeSpan.FromMinutes(16),
                SecondAttemptDelay: TimeSpan.Zero,
                ThirdAttemptDelay: TimeSpan.Zero,
                MaximumJitter: TimeSpan.Zero)
            : StoreBootstrapRetryOptions.Default;
}
