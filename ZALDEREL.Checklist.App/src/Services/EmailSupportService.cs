/*
 * Support entry that shows a modal support window for every entry point; the internal constructor
 * lets another action replace that window.
 */
using ZALDEREL.Checklist.App.Views;

namespace ZALDEREL.Checklist.App.Services;

public sealed class EmailSupportService : IClientSupportService
{
    public const string Address = "support@helpdesk.example";

    private readonly Action _showDialog;

    public EmailSupportService()
        : this(() => new EmailSupportWindow().ShowDialog())
    {
    }

    internal EmailSupportService(Action showDialog)
    {
        _showDialog = showDialog;
    }

    public string ButtonText => "Написать в поддержку";

    public bool IsVisible(SupportEntryPoint entryPoint) => true;

    public Task OpenAsync(
        SupportEntryPoint entryPoint,
        CancellationToken cancellationToken = default)
    {
        // A cancelled token throws before anything is shown; the action runs synchronously, so the
        // returned task is already complete.
        cancellationToken.ThrowIfCancellationRequested();
        _showDialog();

        return Task.CompletedTask;
    }
}
