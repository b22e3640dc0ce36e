using System;

namespace ZALDEREL.Checklist.App.ViewModels;

/// <summary>
/// Immutable display row for one daily rule: its id, shown number, title and text.
/// </summary>
public sealed record DailyRuleItemViewModel(
    Guid Id,
    int Number,
    string Title,
    string Text);
