/*
 * Event arguments carrying the owner mode that was locked; only this assembly can create them or
 * read the mode.
 */
using System.Windows;
using ZALDEREL.Checklist.App.Services;
using ZALDEREL.Checklist.Application.Abstractions;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain;
using ZALDEREL.Checklist.Domain.Enums;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class OwnerModeLockedEventArgs : EventArgs
{
    internal OwnerModeLockedEventArgs(OwnerModeKind mode)
    {
        Mode = mode;
    }

    internal OwnerModeKind Mode { get; }
}
