/*
 * Footer control with terms and privacy links, shown only in the self-service profile. Each link
 * opens the matching legal document as a modal dialog owned by the window hosting the control.
 */
using ZALDEREL.Checklist.Domain;
using System.Windows;
using System.Windows.Controls;

namespace ZALDEREL.Checklist.App.Views;

public partial class MirinorLegalLinks : UserControl
{
    public MirinorLegalLinks()
    {
        InitializeComponent();
        Visibility = ProductProfiles.Current.SelfServiceOnboarding
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Terms_Click(object sender, RoutedEventArgs e) =>
        Open(LegalDocumentKind.Terms);

    private void Privacy_Click(object sender, RoutedEventArgs e) =>
        Open(LegalDocumentKind.PrivacyPolicy);

    private void Open(LegalDocumentKind kind)
    {
        // Window.GetWindow returns null when the control is not inside a window, and the dialog
        // then opens without an owner.
        var window = new LegalDocumentWindow(kind) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }
}
