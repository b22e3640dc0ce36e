/*
 * Contract to read application administration state, switch starting with Windows on or off, and
 * create a manual backup that yields a string.
 */
using ZALDEREL.Checklist.Application.Models;

namespace ZALDEREL.Checklist.Application.Services;

public interface IApplicationAdministrationService
{
    Task<ApplicationAdministrationState> GetStateAsync(
        CancellationToken cancellationToken = default);

    Task SetStartWithWindowsAsync(
        bool enabled,
        CancellationToken cancellationToken = default);

    Task<string> CreateManualBackupAsync(
        CancellationToken cancellationToken = default);
}
