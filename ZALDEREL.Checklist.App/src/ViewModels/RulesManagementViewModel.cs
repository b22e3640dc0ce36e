/*
 * Loads every daily rule into editable item view models, lets the user add rules and mark or
 * unmark them for archiving, then writes the changes back through the rules service. The Rules
 * collection is the working copy: LoadAsync fills it, Add and ToggleArchive change it, and
 * SaveAsync walks it twice, first creating or updating live rules and then archiving persisted
 * rules marked for archive. CountText is computed rather than stored, so each method that changes
 * the list or an archive mark raises its change notification. CloseRequested reports true only
 * after a save completes and false on cancel.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using ZALDEREL.Checklist.App.Commands;
using ZALDEREL.Checklist.Application.Services;

namespace ZALDEREL.Checklist.App.ViewModels;

/// <summary>Owner editor for the daily rules.</summary>
public sealed class RulesManagementViewModel : ObservableObject
{
    private readonly IDailyRulesService _service;
    private string _errorMessage = string.Empty;

    public RulesManagementViewModel(IDailyRulesService service)
    {
        _service = service;
        AddCommand = new RelayCommand(Add);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        // Cancel closes with false and calls no service, so unsaved edits are dropped.
        CancelCommand = new RelayCommand(() => CloseRequested?.Invoke(false));
    }

    public ObservableCollection<DailyRuleEditorItemViewModel> Rules { get; } = [];

    public event Action<bool>? CloseRequested;

    public ICommand AddCommand { get; }

    public ICommand SaveCommand { get; }

    public ICommand CancelCommand { get; }

    /// <summary>
    /// Rules marked for archive are left out of the count.
    /// </summary>
    public string CountText => $"Правил: {Rules.Count(rule => !rule.IsPendingArchive)}";

    public string ErrorMessage
    {
        get => _errorMessage;
        private set => SetProperty(ref _errorMessage, value);
    }

    public async Task LoadAsync()
    {
        Rules.Clear();
        var rules = await _service.GetAllRulesAsync();
        foreach (var rule in rules)
        {
            Rules.Add(new DailyRuleEditorItemViewModel(rule, ToggleArchive));
        }

        OnPropertyChanged(nameof(CountText));
    }

    private void Add()
    {
        // New rules go after the current highest order in steps of 10: with orders 10, 20 and 30
        // the new rule gets 40, and an empty list starts at 10.
        var order = Rules.Count == 0 ? 10 : Rules.Max(rule => rule.DisplayOrder) + 10;
        Rules.Add(new DailyRuleEditorItemViewModel(order, ToggleArchive));
        OnPropertyChanged(nameof(CountText));
    }

    private void ToggleArchive(DailyRuleEditorItemViewModel rule)
    {
        // The item flips its own archive mark; the count is raised here because CountText depends
        // on every item's mark.
        rule.ToggleArchive();
        OnPropertyChanged(nameof(CountText));
    }

    private async Task SaveAsync()
    {
        ErrorMessage = string.Empty;
        try
        {
            // Rules marked for archive are skipped, so a new rule that is marked again before
            // saving is never created.
            foreach (var rule in Rules.Where(rule => !rule.IsPendingArchive))
            {
                if (rule.IsNew)
                {
                    try
                    {
                        // On success the item takes the id the service returned.
                        var id = await _service.CreateRuleAsync(rule.Title, rule.Body, rule.IsActive);
                        rule.MarkPersisted(id);
                    }
                    catch (PendingAdministrativeMutationException exception)
                    {
                        // The item keeps the entity id from the exception, and the save stops
                        // here: later rules and all archiving are skipped, and the dialog stays
                        // open with the message.
                        rule.MarkPendingSynchronization(exception.EntityId);
                        ErrorMessage = exception.Message;
                        return;
                    }
                }
                else if (rule.IsDirty)
                {
                    // Only persisted rules that report edits are sent; unchanged rules make no
                    // service call.
                    await _service.UpdateRuleAsync(rule.Id, rule.Title, rule.Body, rule.IsActive);
                    rule.MarkPersisted(rule.Id);
                }
            }

            // New rules have no stored record, so only persisted rules are archived.
            foreach (var rule in Rules.Where(rule => rule.IsPendingArchive && !rule.IsNew))
            {
                await _service.ArchiveRuleAsync(rule.Id);
            }

            // Close is raised only after every create, update and archive call has returned
            // without throwing.
            CloseRequested?.Invoke(true);
        }
        catch (ChecklistValidationException exception)
        {
            ErrorMessage = exception.Message;
        }
        catch (Exception)
        {
            ErrorMessage = "Не удалось сохранить правила. Повторите попытку.";
        }
    }
}
