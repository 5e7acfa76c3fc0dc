using System;
using System.Globalization;
using System.Linq;

using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The shared money-entry field: digits-only acceptance, limited to a
/// given length and capped at max (over-cap keys show the cap), drawn
/// into a 40-cell array.
/// </summary>
public sealed class MoneyInput
{
    /// <summary>Default field length.</summary>
    public const int DosLength = 6;

    private ushort _max;
    private int _length;
    /// <summary>The 40 display cells.</summary>
    private readonly char[] _cells;
    /// <summary>Cursor cell position.</summary>
    private int _cursor;

    /// <param name="length">Maximum number of typed characters.</param>
    public MoneyInput(ushort max, int length = DosLength)
    {
        _max = max;
        _length = length;
        // Cells past the typed text stay blank.
        _cells = Enumerable.Repeat(' ', 40).ToArray();
        Typed = "";
    }

    /// <summary>What the field currently reads (empty = nothing typed).</summary>
    public string Typed { get; private set; }

    public string Shown => Typed;

    /// <summary>The 40 display cells, trailing blanks trimmed.</summary>
    public string ProgramCells
        => new string(_cells).TrimEnd();

    /// <summary>Numeric value of what is typed (0 when empty).</summary>
    public ushort Value => Typed.Length == 0 ? (ushort)0 : (ushort)ulong.Parse(Typed, CultureInfo.InvariantCulture);

    /// <summary>Accepts one digit key (non-digits ignored); input is cut at the field length and capped at max.</summary>
    public void Key(char ch)
    {
        // Only digits are accepted, so parsing never sees any other character.
        if (ch < '0' || ch > '9') return;
        string next = Typed + ch;
        // Cutting to the field length happens before the cap check.
        if (next.Length > _length) next = next.Substring(0, _length);
        if (ulong.Parse(next, CultureInfo.InvariantCulture) > _max)
        {
            // If max is 250 and 2, 5, 9 are typed, the field reads 250 and the cursor goes to its
            // end.
            Typed = _max.ToString(CultureInfo.InvariantCulture);
            _cursor = Typed.Length;
        }
        else { Typed = next; _cursor++; }
        Draw();
    }

    public void Backspace()
    {
        // Nothing happens on an empty field.
        if (Typed.Length == 0) return;
        Typed = Typed.Substring(0, Typed.Length - 1);
        _cursor--;
        if (_cursor >= 0 && _cursor < 40) _cells[_cursor] = ' ';
    }

    /// <summary>Pre-populated content.</summary>
    public void Set(string typed)
    {
        Typed = typed;
        // Draw writes only over the typed length, so the cells are blanked first to clear longer
        // old text.
        Array.Fill(_cells, ' ');
        _cursor = typed.Length;
        Draw();
    }

    /// <summary>
    /// Writes the typed characters into the cells from the first cell.
    /// </summary>
    private void Draw()
    {
        // Text beyond 40 characters is not drawn.
        for (int i = 0; i < Typed.Length && i < 40; i++) _cells[i] = Typed[i];
    }
}
