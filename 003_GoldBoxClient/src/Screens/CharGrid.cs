using GoldBox.Client.Input;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Screens;

/// <summary>
/// A character grid for typing a name, shared by every screen that picks letters.
///
/// The cursor is row-major into the charset, then DEL and OK on the row below it,
/// stepping two cells at a time along x.
/// </summary>
public sealed class CharGrid
{
    public const int Columns = 13;
    public const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789 -.";

    public CharGrid(string charset, int firstRow, int maxLength)
    {
        Charset = charset;
        FirstRow = firstRow;
        MaxLength = maxLength;
        Typed = "";
    }

    public string Charset { get; }
    public int FirstRow { get; }

    /// <summary>Which characters it takes; without it, those the charset holds.</summary>
    public Func<char, bool>? Takes { get; init; }

    /// <summary>Letters typed without shift stay lower case.</summary>
    public bool KeepsCase { get; init; }
    public string Typed { get; set; }
    public int Selected { get; set; }

    private int MaxLength { get; }

    /// <summary>Charset, then DEL, then OK.</summary>
    public static int CellCount(string charset) => charset.Length + 2;

    /// <summary>x, y and the text, for the cell at index k. A blank prints as "_".</summary>
    public static (int X, int Y, string Text) Cell(string charset, int firstRow, int k)
    {
        if (k < charset.Length)
        {
            // Cells sit two columns apart from column 2, so each has a blank column to its left
            // for the ">" marker. For example, k = 14 gives x = 4 and y = firstRow + 1.
            return (2 + 2 * (k % Columns), firstRow + k / Columns, charset[k] == ' ' ? "_" : charset[k].ToString());
        }

        // Ceiling division puts DEL and OK on the row just below a partial last row. With Letters'
        // 39 characters, (39 + 12) / 13 = 3, so the keys sit at firstRow + 3.
        int keysRow = firstRow + (charset.Length + Columns - 1) / Columns;
        return k == charset.Length ? (2, keysRow, "DEL") : (8, keysRow, "OK");
    }

    public static int? CellAt(string charset, int firstRow, int col, int row)
    {
        for (int k = 0; k < CellCount(charset); k++)
        {
            var (x, y, text) = Cell(charset, firstRow, k);
            // The hit area is as wide as the cell's text, so DEL answers on three columns and OK
            // on two.
            if (row == y && col >= x && col < x + text.Length)
            {
                return k;
            }
        }

        return null;
    }

    /// <summary>The key's character, in game case. Shift is handled where the key is read.</summary>
    public static char? KeyChar(string name) => name switch
    {
        { Length: 1 } when char.IsAsciiLetterUpper(name[0]) => name[0],
        { Length: 2 } when name[0] == 'D' && char.IsAsciiDigit(name[1]) => name[1],
        "Space" => ' ',
        "OemMinus" or "Subtract" => '-',
        "Decimal" or "OemPeriod" => '.',
        _ when name.StartsWith("NumPad", StringComparison.Ordinal) && name.Length == 7 => name[6],
        _ => null,
    };

    /// <summary>
    /// The character is upper-cased before the lookup, so a lower-case letter passes if its capital
    /// is in the charset.
    /// </summary>
    public static bool Holds(string charset, char ch) => charset.Contains(char.ToUpperInvariant(ch), StringComparison.Ordinal);

    /// <summary>With keepsCase, a letter typed without shift comes out lower case.</summary>
    public static char? KeyChar(string name, ActionInput input, bool keepsCase)
    {
        char? ch = DosKeys.Printable(name, input.NewShiftHeld);
        return keepsCase && ch is { } c && char.IsAsciiLetter(c) && !input.NewShifted
            ? char.ToLowerInvariant(c)
            : DosKeys.Printable(name, input.NewShiftHeld);
    }

    private void Type(char ch)
    {
        // When Takes is set, it replaces the charset check entirely, but the length limit still
        // applies.
        if (Typed.Length < MaxLength && (Takes?.Invoke(ch) ?? Holds(Charset, ch)))
        {
            Typed += ch;
        }
    }

    private void Backspace()
    {
        if (Typed.Length > 0)
        {
            Typed = Typed[..^1];
        }
    }

    /// <summary>True when the screen is finished; false when it is abandoned.</summary>
    public bool? Edit(ActionInput input)
    {
        int cells = CellCount(Charset);
        if (input.NewInput is (InputDevice.Keyboard, var key))
        {
            switch (key)
            {
                // Enter finishes wherever the cursor is.
                case "Enter": return true;
                case "Back": Backspace(); return null;
                default:
                    if (KeyChar(key, input, KeepsCase) is { } ch)
                    {
                        Type(ch);
                        return null;
                    }

                    // Any other key is swallowed here so it cannot also count as a menu action
                    // below. Only arrows and Escape fall through.
                    if (key is not ("Up" or "Down" or "Left" or "Right" or "Escape"))
                    {
                        return null;
                    }

                    break;
            }
        }

        if (input.Pressed(GameAction.MenuLeft))
        {
            // Adding cells - 1 keeps the left operand non-negative, so 0 wraps round to OK instead
            // of going negative.
            Selected = (Selected + cells - 1) % cells;
        }

        if (input.Pressed(GameAction.MenuRight))
        {
            Selected = (Selected + 1) % cells;
        }

        if (input.Pressed(GameAction.MenuUp))
        {
            Selected = Math.Max(0, Selected - Columns);
        }

        if (input.Pressed(GameAction.MenuDown))
        {
            // Down clamps rather than wraps, so from the last letter rows it lands on OK.
            Selected = Math.Min(cells - 1, Selected + Columns);
        }

        if (input.Pressed(GameAction.Cancel))
        {
            // Cancel abandons the screen only when nothing is typed. Otherwise it erases one
            // character.
            if (Typed.Length == 0)
            {
                return false;
            }

            Backspace();
        }

        if (input.Pressed(GameAction.Confirm))
        {
            if (Selected < Charset.Length)
            {
                Type(Charset[Selected]);
            }
            else if (Selected == Charset.Length)
            {
                Backspace();
            }
            else
            {
                return true;
            }
        }

        return null;
    }

    /// <summary>
    /// A click on a cell is the cursor moving there and then confirming: a cell is a letter
    /// to type, DEL to erase, OK to enter. Right backspaces at once, as cancel does.
    /// </summary>
    public bool? Click(ScreenClick click)
    {
        if (click.Right)
        {
            Backspace();
            return null;
        }

        // Pixels map to text cells eight pixels on a side.
        if (CellAt(Charset, FirstRow, click.X / 8, click.Y / 8) is not { } k)
        {
            return null;
        }

        Selected = k;
        if (k < Charset.Length)
        {
            Type(Charset[k]);
        }
        else if (k == Charset.Length)
        {
            Backspace();
        }
        else
        {
            return true;
        }

        return null;
    }

    /// <summary>
    /// A hover is the cursor on the cell, so the click that follows confirms the cell that
    /// was picked.
    /// </summary>
    public void Hover(int x, int y)
    {
        if (CellAt(Charset, FirstRow, x / 8, y / 8) is { } cell)
        {
            Selected = cell;
        }
    }

    public void Draw(IndexedFrame f, TextFont font)
    {
        for (int k = 0; k < CellCount(Charset); k++)
        {
            var (x, y, text) = Cell(Charset, FirstRow, k);
            Chrome.Text(f, font, x, y, text, (byte)(k == Selected ? 15 : 10));
            if (k == Selected)
            {
                Chrome.Text(f, font, x - 1, y, ">", 14);
            }
        }
    }
}
