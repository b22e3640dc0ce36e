/*
 * Code-behind that only loads the control's markup and holds no logic of its own.
 */
using System.Windows.Controls;

namespace ZALDEREL.Checklist.App.Views;

public partial class StoreSettingsView : UserControl
{
    public StoreSettingsView()
    {
        InitializeComponent();
    }
}
