using System.Windows.Controls;

namespace ZALDEREL.Checklist.App.Views;

public partial class TaskManagementView : UserControl
{
    /// <summary>
    /// Code-behind that only loads the control's markup and holds no logic of its own.
    /// </summary>
    public TaskManagementView()
    {
        InitializeComponent();
    }
}
