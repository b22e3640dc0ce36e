/*
 * User control for rules whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace ZALDEREL.Checklist.App.Views;

public partial class RulesView : UserControl
{
    public RulesView()
    {
        InitializeComponent();
    }
}
