/*
 * Choices after a store bootstrap failure; Exit is the default value, so an unset choice reads as
 * Exit.
 */
using System.Windows;

using ZALDEREL.Checklist.App.Presentation;

namespace ZALDEREL.Checklist.App.Views;

public enum StoreBootstrapFailureChoice
{
    Exit,
    Retry,
    Offline
}
