using System.Windows.Controls;

namespace ZALDEREL.Checklist.App.Views;

public partial class ZeroStoreOwnerView : UserControl
{
    /// <summary>
    /// Code-behind that only loads the control's markup and holds no logic of its own.
    /// </summary>
    public ZeroStoreOwnerView()
    {
        InitializeComponent();
    }
}
