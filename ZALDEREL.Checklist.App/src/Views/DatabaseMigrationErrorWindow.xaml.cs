/*
 * Shows the details of a failed schema migration: the message, the source and target versions, and
 * the backup and log paths. When a path is blank, a fixed explanatory sentence is shown in its
 * place.
 */
using ZALDEREL.Checklist.Infrastructure.Persistence;
using System.Windows;

namespace ZALDEREL.Checklist.App.Views;

public partial class DatabaseMigrationErrorWindow : Window
{
    public DatabaseMigrationErrorWindow(DatabaseMigrationException exception)
    {
        InitializeComponent();
        MessageTextBlock.Text = exception.Message;
        MigrationTextBlock.Text =
            $"Обновление схемы: v{exception.SourceVersion} → v{exception.TargetVersion}";
        // A null, empty or whitespace-only path counts as missing.
        BackupPathTextBox.Text = string.IsNullOrWhiteSpace(exception.BackupPath)
            ? "Резервная копия не была создана."
            : exception.BackupPath;
        LogPathTextBox.Text = string.IsNullOrWhiteSpace(exception.LogPath)
            ? "Журнал записать не удалось."
            : exception.LogPath;
    }
}
