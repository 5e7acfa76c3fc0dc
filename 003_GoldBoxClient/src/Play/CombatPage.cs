using GoldBox.Client.Screens;

namespace GoldBox.Client.Play;

/// <summary>A combat submenu page spelled in row-indexed text: its selectable rows, the selection,
/// the texts drawn around them and the optional inner windows.</summary>
public sealed class CombatPage
{
    /// <summary>The window's frame rows.</summary>
    public IReadOnlyList<int> FrameRows { get; init; } = [0, 23];

    /// <summary>Whether the page's window is drawn dimmed.</summary>
    public bool Grey { get; init; }

    /// <summary>The lines this page offers, in row order.</summary>
    public IReadOnlyList<string> Rows { get; init; } = [];

    /// <summary>The column the <see cref="Rows"/> start at.</summary>
    public int RowCol { get; init; } = 1;

    /// <summary>The first screen row of the <see cref="Rows"/>.</summary>
    public int FirstRow { get; init; } = 5;

    /// <summary>The last screen row of the <see cref="Rows"/>.</summary>
    public int LastRow { get; init; } = 22;

    /// <summary>Whether the selection highlight is drawn.</summary>
    public bool ShowSelection { get; set; } = true;

    /// <summary>The screen row of the hint line.</summary>
    public int HintRow { get; init; } = 22;

    /// <summary>The selected <see cref="Rows"/> index.</summary>
    public int Selected { get; set; }

    /// <summary>The portrait's head and body pictures, or null on pages without one.</summary>
    public (int Head, int Body)? Portrait { get; init; }

    /// <summary>The optional inner text box; null on every page without one.</summary>
    public TextWindow? Box { get; set; }

    /// <summary>The optional list window the rows are also drawn into; null on every page without one.</summary>
    public TextWindow? ListCells { get; set; }

    /// <summary>The page's texts: column, row, text and colour.</summary>
    public List<(int Col, int Row, string Text, byte Colour)> Texts { get; } = [];

    /// <summary>The page's texts for the Amiga view: column, row, text and colour.</summary>
    public List<(int Col, int Row, string Text, int Colour)> AmigaTexts { get; } = [];
}
