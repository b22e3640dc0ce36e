/*
 * Attached behavior that lets a templated PasswordBox show its password in a plain TextBox while a
 * toggle is checked. When Enabled turns true, each Loaded event looks up three named template
 * parts and stores a State object on the box; later loads reuse it and only rebind to the window.
 * State keeps the two inputs in sync while revealed. It hides the text again on window
 * deactivation, window close or unload, clearing the TextBox each time.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace ZALDEREL.Checklist.App.Controls;

public static class PasswordReveal
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(PasswordReveal),
            new PropertyMetadata(false, EnabledChanged));

    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(State), typeof(PasswordReveal));

    public static bool GetEnabled(DependencyObject value) => (bool)value.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject value, bool enabled) =>
        value.SetValue(EnabledProperty, enabled);

    private static void EnabledChanged(DependencyObject value, DependencyPropertyChangedEventArgs args)
    {
        if (value is not PasswordBox password || args.NewValue is not true)
        {
            return;
        }

        password.Loaded += (_, _) =>
        {
            password.ApplyTemplate();
            // State survives unload, so a reloaded box only needs its window handlers reattached,
            // since Unloaded detached them.
            if (password.GetValue(StateProperty) is State existing)
            {
                existing.AttachWindow();
                return;
            }

            // If the template lacks any of these named parts, the box is left as a normal
            // PasswordBox.
            if (password.Template.FindName("RevealInput", password) is not TextBox input ||
                password.Template.FindName("RevealToggle", password) is not ToggleButton toggle ||
                password.Template.FindName("PART_ContentHost", password) is not FrameworkElement host)
            {
                return;
            }

            password.SetValue(StateProperty, new State(password, input, toggle, host));
        };
    }

    private sealed class State
    {
        private readonly PasswordBox password;
        private readonly TextBox input;
        private readonly ToggleButton toggle;
        private readonly FrameworkElement host;
        private Window? window;
        /// <summary>
        /// Set around programmatic text changes so the PasswordChanged and TextChanged handlers do
        /// not echo each other in a loop.
        /// </summary>
        private bool updating;

        public State(
            PasswordBox password,
            TextBox input,
            ToggleButton toggle,
            FrameworkElement host)
        {
            this.password = password;
            this.input = input;
            this.toggle = toggle;
            this.host = host;
            input.MaxLength = password.MaxLength;

            password.PasswordChanged += (_, _) =>
            {
                if (updating) return;
                updating = true;
                // While hidden, the TextBox is kept empty rather than mirroring the password.
                input.Text = toggle.IsChecked == true ? password.Password : "";
                updating = false;
            };
            input.TextChanged += (_, _) =>
            {
                if (updating || toggle.IsChecked != true) return;
                updating = true;
                password.Password = input.Text;
                updating = false;
            };
            toggle.Checked += delegate { Show(); };
            toggle.Unchecked += delegate { Hide(); };
            // Enter flips the toggle so the keyboard can reveal and hide, and the key is marked
            // handled.
            toggle.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                toggle.IsChecked = toggle.IsChecked != true;
                e.Handled = true;
            };
            password.Unloaded += delegate
            {
                Hide();
                DetachWindow();
            };
            AttachWindow();
        }

        public void AttachWindow()
        {
            // Detaching first keeps the handlers from being registered twice when the box is
            // reloaded, possibly in another window.
            DetachWindow();
            window = Window.GetWindow(password);
            if (window is null) return;
            window.Deactivated += Deactivated;
            window.Closed += Closed;
        }

        private void DetachWindow()
        {
            if (window is null) return;
            window.Deactivated -= Deactivated;
            window.Closed -= Closed;
            window = null;
        }

        private void Deactivated(object? sender, EventArgs args) => Hide();

        private void Closed(object? sender, EventArgs args)
        {
            Hide();
            DetachWindow();
        }

        private void Show()
        {
            updating = true;
            input.Text = password.Password;
            updating = false;
            // The host is made Hidden rather than Collapsed so it keeps its layout space.
            host.Visibility = Visibility.Hidden;
            input.Visibility = Visibility.Visible;
            toggle.ToolTip = "Скрыть пароль";
            AutomationProperties.SetName(toggle, "Скрыть пароль");
            input.Focus();
            input.CaretIndex = input.Text.Length;
        }

        private void Hide()
        {
            // Resetting the toggle keeps its checked state in step with the hidden TextBox when
            // Hide is called from window or unload events.
            toggle.IsChecked = false;
            input.Visibility = Visibility.Collapsed;
            host.Visibility = Visibility.Visible;
            updating = true;
            input.Clear();
            updating = false;
            toggle.ToolTip = "Показать пароль";
            AutomationProperties.SetName(toggle, "Показать пароль");
        }
    }
}
