/*
 * Shows a modal message box and returns the result of the button that was pressed. The themed path
 * builds its window in code, takes the text colour and the button style from application resources
 * by key so they follow the active theme, and records the choice in a local variable that each
 * button's click handler captures before it closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Services;

/// <summary>
/// Outside the mirinor profile this defers to the standard MessageBox. Otherwise it builds a themed
/// dialog with Russian button labels.
/// </summary>
public static class ClientMessageBox
{
    public static MessageBoxResult Show(
        string text,
        string caption = "",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        return Show(null, text, caption, buttons, image, defaultResult);
    }

    public static MessageBoxResult Show(
        Window? owner,
        string text,
        string caption = "",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.None,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        // A null message becomes empty text on both paths.
        if (text is null)
            text = string.Empty;

        if (!IsMirinorProfile)
        {
            return owner is null
                ? MessageBox.Show(text, caption, buttons, image, defaultResult)
                : MessageBox.Show(owner, text, caption, buttons, image, defaultResult);
        }

        // Stays Cancel if the window is closed without a button, for example from the title bar.
        var result = MessageBoxResult.Cancel;
        var window = new Window
        {
            Title = caption,
            Width = 490,
            SizeToContent = SizeToContent.Height,
            MaxHeight = SystemParameters.WorkArea.Height - 40,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner
        };
        // WPF throws if Owner is set to a window that has never been shown, so an owner is
        // attached only while it is visible.
        if (owner?.IsVisible == true)
            window.Owner = owner;

        var root = new StackPanel { Margin = new Thickness(24) };
        var message = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 20)
        };
        message.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimary");
        root.Children.Add(message);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        // Any other value, including OK, falls through to a single OK button.
        var labeled = buttons switch
        {
            MessageBoxButton.YesNo => new[] { ("Да", MessageBoxResult.Yes), ("Нет", MessageBoxResult.No) },
            MessageBoxButton.YesNoCancel => new[] { ("Да", MessageBoxResult.Yes), ("Нет", MessageBoxResult.No), ("Отмена", MessageBoxResult.Cancel) },
            MessageBoxButton.OKCancel => new[] { ("ОК", MessageBoxResult.OK), ("Отмена", MessageBoxResult.Cancel) },
            _ => new[] { ("ОК", MessageBoxResult.OK) }
        };

        foreach (var (title, value) in labeled)
        {
            // A lone button is both default and cancel, so Enter and Escape both return OK;
            // otherwise Enter goes to the button matching defaultResult (none when it is None),
            // and Escape is bound to No or Cancel.
            var button = new Button
            {
                Content = title,
                MinWidth = 96,
                MinHeight = 38,
                Margin = new Thickness(5),
                IsDefault = value == defaultResult || labeled.Length == 1,
                IsCancel = value is MessageBoxResult.Cancel or MessageBoxResult.No || labeled.Length == 1
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButtonStyle");
            // ShowDialog returns only after Close, so the value stored here is what Show returns.
            button.Click += (_, _) =>
            {
                result = value;
                window.Close();
            };
            actions.Children.Add(button);
        }

        root.Children.Add(actions);
        window.Content = new ScrollViewer
        {
            Content = root,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        window.ShowDialog();
        return result;
    }

    /// <summary>
    /// Matches only the exact id "mirinor".
    /// </summary>
    private static bool IsMirinorProfile => ProductProfiles.Current.Id == "mirinor";
}
