/*
 * Holds one editable daily rule card. It tracks whether the rule is new, whether it has unsaved
 * edits, and whether it is marked for archiving. The constructor for a new rule leaves Id as
 * Guid.Empty and starts the item active and dirty. ToggleArchiveCommand forwards this instance to
 * the owner's callback, and the owner decides whether to call ToggleArchive.
 */
using System;
using System.Linq;
using System.Windows.Input;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.App.Commands;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class DailyRuleEditorItemViewModel : ObservableObject
{
    public DailyRuleEditorItemViewModel(DailyRuleDetails details, Action<DailyRuleEditorItemViewModel> toggleArchive)
    {
        _id = details.Id;
        DisplayOrder = details.DisplayOrder;
        _title = details.Title;
        _body = details.Body;
        _isActive = details.IsActive;
        ToggleArchiveCommand = new RelayCommand(() => toggleArchive(this));
    }

    public DailyRuleEditorItemViewModel(int displayOrder, Action<DailyRuleEditorItemViewModel> toggleArchive)
    {
        DisplayOrder = displayOrder;
        _title = string.Empty;
        _body = string.Empty;
        _isActive = true;
        _isNew = true;
        _isDirty = true;
        ToggleArchiveCommand = new RelayCommand(() => toggleArchive(this));
    }

    public Guid Id => _id;
    public int DisplayOrder { get; }
    /// <summary>
    /// Derives the shown number from the sort order, never going below one: 30 gives 3, and 5 gives
    /// 1.
    /// </summary>
    public int Number => Math.Max(1, DisplayOrder / 10);

    public string Title
    {
        get => _title;
        // The item is marked dirty only when SetProperty reports a real change, so assigning the
        // same text leaves it clean.
        set { if (SetProperty(ref _title, value)) _isDirty = true; }
    }

    public string Body
    {
        get => _body;
        set { if (SetProperty(ref _body, value)) _isDirty = true; }
    }

    public bool IsActive
    {
        get => _isActive;
        set { if (SetProperty(ref _isActive, value)) _isDirty = true; }
    }

    public bool IsNew => _isNew;
    public bool IsDirty => _isDirty;
    public bool IsPendingArchive
    {
        get => _isPendingArchive;
        // Archive marking does not set the dirty flag. Each change refreshes the three display
        // properties that depend on it.
        private set
        {
            if (!SetProperty(ref _isPendingArchive, value)) return;
            OnPropertyChanged(nameof(ArchiveButtonText));
            OnPropertyChanged(nameof(CardOpacity));
            OnPropertyChanged(nameof(ArchiveStatusText));
        }
    }

    public string ArchiveButtonText => IsPendingArchive ? "Вернуть" : "В архив";
    public string ArchiveStatusText => IsPendingArchive ? "Будет перемещено в архив после сохранения" : string.Empty;
    public double CardOpacity => IsPendingArchive ? .55 : 1;
    public ICommand ToggleArchiveCommand { get; }

    public void ToggleArchive() => IsPendingArchive = !IsPendingArchive;

    /// <summary>
    /// Stores the server id and clears the new and dirty flags after a save.
    /// </summary>
    public void MarkPersisted(Guid id)
    {
        _id = id;
        _isNew = false;
        _isDirty = false;
        OnPropertyChanged(nameof(Id));
        OnPropertyChanged(nameof(IsNew));
    }

    /// <summary>
    /// Records the id but keeps the item dirty, so the next save sends it again.
    /// </summary>
    public void MarkPendingSynchronization(Guid id)
    {
        MarkPersisted(id);
        _isDirty = true;
    }

    private Guid _id;
    private string _title;
    private string _body;
    private bool _isActive;
    private bool _isNew;
    private bool _isDirty;
    private bool _isPendingArchive;
}
