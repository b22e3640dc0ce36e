/*
 * Small dialog that offers to copy the support address to the clipboard and reports whether the
 * copy worked.
 */
using System.Windows;

namespace ZALDEREL.Checklist.App.Views;

public partial class EmailSupportWindow : Window
{
    public EmailSupportWindow() => InitializeComponent();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard access can fail while another process holds it, so any exception turns into a
        // retry hint instead of a crash.
        try
        {
            Clipboard.SetText("support@helpdesk.example");
            CopyStatus.Text = "Адрес скопирован";
        }
        catch { CopyStatus.Text = "Буфер обмена занят. Повторите попытку или перепишите адрес."; }
    }
}
