/*
 * A text box holding a fixed five-character HH:MM mask. Positions 0, 1, 3 and 4 take digits,
 * position 2 stays a colon, and blanks are underscores. Typing, deleting and pasting are all
 * intercepted and rewrite the whole Text. IsAllowed checks each digit as it lands: first hour
 * digit 0–2, only 0–3 after a 2, first minute digit 0–5. TimeInputMask turns the final text into
 * an optional TimeOnly.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZALDEREL.Checklist.App.Controls;

public sealed class MaskedTimeTextBox : TextBox
{
    public MaskedTimeTextBox()
    {
        MaxLength = 5;
        Loaded += (_, _) => EnsureMask();
        DataObject.AddPastingHandler(this, OnPaste);
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        EnsureMask();
        CaretIndex = NextInputPosition(Text, 0);
    }

    protected override void OnPreviewTextInput(TextCompositionEventArgs e)
    {
        e.Handled = true;
        foreach (var digit in e.Text.Where(char.IsDigit))
        {
            InsertDigit(digit);
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (e.Key is Key.Back or Key.Delete)
        {
            e.Handled = true;
            RemoveDigit(e.Key == Key.Back);
            return;
        }

        if (e.Key is Key.Space or Key.OemSemicolon or Key.OemQuestion or >= Key.A and <= Key.Z)
        {
            e.Handled = true;
        }

        base.OnPreviewKeyDown(e);
    }

    private void InsertDigit(char digit)
    {
        EnsureMask();
        var characters = Text.ToCharArray();
        // A selection is blanked first, skipping the colon at index 2, and the digit then goes to
        // the first blank at or after the selection start.
        if (SelectionLength > 0)
        {
            for (var index = SelectionStart; index < SelectionStart + SelectionLength && index < characters.Length; index++)
            {
                if (index != 2)
                {
                    characters[index] = '_';
                }
            }
        }

        var position = NextInputPosition(new string(characters), SelectionLength > 0 ? SelectionStart : CaretIndex);
        // With no blank after the caret the search wraps to the start; a full mask (5) or a digit
        // IsAllowed rejects is dropped. Example: with Text 2_:__ and caret 1, digit 5 is rejected
        // since only 0–3 may follow a 2. Digit 1 gives 21:__ and moves the caret past the colon to
        // 3.
        if (position > 4)
        {
            position = NextInputPosition(new string(characters), 0);
        }

        if (position > 4 || !IsAllowed(characters, position, digit))
        {
            return;
        }

        characters[position] = digit;
        Text = new string(characters);
        CaretIndex = NextInputPosition(Text, position + 1);
    }

    private void RemoveDigit(bool backwards)
    {
        EnsureMask();
        var characters = Text.ToCharArray();
        if (SelectionLength > 0)
        {
            for (var index = SelectionStart; index < SelectionStart + SelectionLength && index < characters.Length; index++)
            {
                if (index != 2)
                {
                    characters[index] = '_';
                }
            }

            Text = new string(characters);
            CaretIndex = Math.Min(SelectionStart, 4);
            return;
        }

        // Backspace clears the nearest digit slot before the caret, stepping over the colon, so
        // caret 3 clears 1. Delete clears at the caret, and on the colon it clears 3. Backspace at
        // caret 0 or Delete at caret 5 yields -1 or 5 and does nothing.
        var position = backwards
            ? PreviousInputPosition(CaretIndex - 1)
            : (CaretIndex == 2 ? 3 : CaretIndex);
        if (position is < 0 or > 4)
        {
            return;
        }

        characters[position] = '_';
        Text = new string(characters);
        CaretIndex = position;
    }

    private void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText))
        {
            e.CancelCommand();
            return;
        }

        var digits = new string(((string)e.DataObject.GetData(DataFormats.UnicodeText)!)
            .Where(char.IsDigit)
            .Take(4)
            .ToArray());
        if (digits.Length == 0)
        {
            e.CancelCommand();
            return;
        }

        // Paste rebuilds from the empty mask, replacing the whole value. Up to four digits fill
        // slots 0, 1, 3 and 4, so 12:45 becomes 12:45. One rejected digit, like the 9 in 930,
        // drops the whole paste.
        var characters = TimeInputMask.EmptyText.ToCharArray();
        var positions = new[] { 0, 1, 3, 4 };
        for (var index = 0; index < digits.Length; index++)
        {
            if (!IsAllowed(characters, positions[index], digits[index]))
            {
                e.CancelCommand();
                return;
            }

            characters[positions[index]] = digits[index];
        }

        Text = new string(characters);
        CaretIndex = NextInputPosition(Text, positions[digits.Length - 1] + 1);
        // The default paste is cancelled in every branch because Text has already been set here.
        e.CancelCommand();
    }

    private void EnsureMask()
    {
        if (string.IsNullOrWhiteSpace(Text))
        {
            Text = TimeInputMask.EmptyText;
        }
    }

    private static bool IsAllowed(char[] value, int position, char digit) => position switch
    {
        0 => digit is >= '0' and <= '2',
        1 => value[0] != '2' || digit is >= '0' and <= '3',
        3 => digit is >= '0' and <= '5',
        4 => true,
        _ => false,
    };

    private static int NextInputPosition(string value, int start)
    {
        for (var index = Math.Max(0, start); index < value.Length; index++)
        {
            if (index != 2 && value[index] == '_')
            {
                return index;
            }
        }

        // 5 means no blank digit slot remains; callers treat any value above 4 as none.
        return 5;
    }

    private static int PreviousInputPosition(int start)
    {
        for (var index = Math.Min(4, start); index >= 0; index--)
        {
            if (index != 2)
            {
                return index;
            }
        }

        return -1;
    }
}

public static class TimeInputMask
{
    public const string EmptyText = "__:__";

    public static bool TryParseOptional(string? text, out TimeOnly? value)
    {
        value = null;
        // An untouched or empty field counts as a successful parse with a null time; a partly
        // filled mask such as 12:__ fails the exact HH:mm parse.
        if (string.IsNullOrWhiteSpace(text) || text == EmptyText) return true;
        if (!TimeOnly.TryParseExact(text, "HH:mm", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var parsed))
        {
            return false;
        }

        value = parsed;
        return true;
    }
}
