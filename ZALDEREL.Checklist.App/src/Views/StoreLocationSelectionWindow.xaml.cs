/*
 * Modal picker over a list of locations the caller supplies. The id chosen earlier is preselected
 * when it is in the list. The select button and a double-click both confirm the highlighted row.
 * SelectedLocationId is meaningful only after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Input;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Views;

/// <summary>
/// Lists the signed-in user's locations. SelectedLocationId stays null unless one is chosen.
/// </summary>
public partial class StoreLocationSelectionWindow : Window
{
    public StoreLocationSelectionWindow(IReadOnlyList<OnlineStoreLocation> locations, Guid? selectedLocationId, bool allowCancel)
    {
        InitializeComponent();
        DialogWorkArea.Fit(this);
        if (System.Windows.Application.Current?.MainWindow is { IsVisible: true } owner)
            Owner = owner;
        PromptText.Text = ProductTerminology.Current("Выберите магазин для работы", "Выберите точку для работы");
        LocationList.ItemsSource = locations;
        // A null id, or one not in the list, matches no location, so no row starts highlighted.
        LocationList.SelectedItem = locations.FirstOrDefault(location => location.Id == selectedLocationId);
        // A required choice offers no cancel button.
        CancelButton.Visibility = allowCancel ? Visibility.Visible : Visibility.Collapsed;
    }

    public Guid? SelectedLocationId { get; private set; }

    private void SelectButton_Click(object sender, RoutedEventArgs e) => Select();

    private void LocationList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Select();

    private void Select()
    {
        // With no row highlighted, the button or double-click does nothing and the dialog stays
        // open.
        if (LocationList.SelectedItem is not OnlineStoreLocation location)
            return;

        SelectedLocationId = location.Id;
        DialogResult = true;
    }
}
