/*
 * Owner PIN dialog modes for both owner and organization PINs, where Create is the default value.
 */
using System.Windows;
using Microsoft.Win32;

namespace ZALDEREL.Checklist.App.Views;

public enum OwnerPinDialogMode
{
    Create,
    Unlock,
    Change,
    OrganizationCreate,
    OrganizationChange
}
