/*
 * Modal dialog that asks for a store location name. The caller reads StoreLocationName only after
 * ShowDialog returns true. The window takes the main window as owner only while that window is
 * visible.
 */
using System.Windows;

namespace ZALDEREL.Checklist.App.Views;

/// <summary>
/// Asks for the new location's name: trimmed, not empty, at most 200 characters.
/// </summary>
public partial class StoreLocationCreationWindow : Window
{
    public StoreLocationCreationWindow()
    {
        InitializeComponent();
        DialogWorkArea.Fit(this);
        if (System.Windows.Application.Current?.MainWindow is { IsVisible: true } owner)
            Owner = owner;
        Loaded += (_, _) => NameInput.Focus();
    }

    public string StoreLocationName { get; private set; } = string.Empty;

    private void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        var name = NameInput.Text.Trim();
        // The length is checked after trimming, so input of only spaces counts as empty. 200
        // characters is accepted and 201 is refused.
        if (name.Length is 0 or > 200)
        {
            ErrorText.Text = "Введите название торговой точки длиной до 200 символов.";
            return;
        }

        StoreLocationName = name;
        DialogResult = true;
    }
}
