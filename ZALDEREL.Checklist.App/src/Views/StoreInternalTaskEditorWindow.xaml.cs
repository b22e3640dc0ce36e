using System.Windows;

namespace ZALDEREL.Checklist.App.Views;

public partial class StoreInternalTaskEditorWindow : Window
{
    /// <summary>
    /// Only loads the markup; the form binds to the StoreInternalTaskEditorViewModel on the DataContext.
    /// </summary>
    public StoreInternalTaskEditorWindow()
    {
        InitializeComponent();
    }
}
