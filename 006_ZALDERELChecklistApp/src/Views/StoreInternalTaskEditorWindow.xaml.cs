using System.Windows;

namespace ZALDEREL.Checklist.App.Views;

public partial class StoreInternalTaskEditorWindow : Window
{
    /// <summary>
    /// Only loads the markup; the list binds to InternalChecks on the DataContext.
    /// </summary>
    public StoreInternalTaskEditorWindow()
    {
        InitializeComponent();
    }
}
