using GoldBox.Client.Play;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using static GoldBox.Client.Play.CreatureFacts;

namespace GoldBox.Client.Screens;

/// <summary>
/// The screens' drawing helpers, in the game's 40 by 25 grid of 8 pixel text cells: text in the
/// game font, the window frames (the Amiga's own frame pieces when they are loaded, else the
/// original's lines and braided joins), cleared cells and the party list. Columns and rows are
/// cells; colours are palette indices, 0 to 15 being the EGA colours.
/// </summary>
public static class Chrome
{
    /// <summary>The monitor's colours: its plain text, labels, what is on or chosen, and what is current.</summary>
    public const byte Amber = 6, Dim = 7, Bright = 15, Green = 10;

    /// <summary>The original frame's colours: its lines and the braid where lines meet.</summary>
    private const byte LineColour = 9, BraidColour = 11, BraidShade = 1;

    /// <summary>The symbol set loaded with the game's art, which the original frame belongs to.</summary>
    public static SymbolSet? FrameSymbols { get; set; }

    /// <summary>The Amiga's frame pieces; while set, every box is drawn with them.</summary>
    public static AmigaFrame? AmigaFrame { get; set; }

    /// <summary>The Amiga's inverted entry highlight and requester, when the Amiga art is in use.</summary>
    public static AmigaGadget? AmigaGadget { get; set; }

    /// <summary>Text starting at a cell, letters only: what lies under the letters' gaps stays.</summary>
    public static void Text(IndexedFrame f, TextFont font, int col, int row, string text, int colour) =>
        font.Draw(f, col * 8, row * 8, text, (byte)colour);

    /// <summary>Text whose last character sits in column <paramref name="rightCol"/>.</summary>
    public static void TextRight(IndexedFrame f, TextFont font, int rightCol, int row, string text, int colour) =>
        Text(f, font, rightCol - text.Length + 1, row, text, colour);

    /// <summary>A whole run printed as one string in the game's own pens, over black cells;
    /// where the font has no such pens it is plain <see cref="Text"/>.</summary>
    public static void Whole(IndexedFrame f, TextFont font, int col, int row, string text, int colour)
    {
        if (!font.DrawString(f, col * 8, row * 8, text, colour, 0)) Text(f, font, col, row, text, colour);
    }

    /// <summary>A menu's or list's prompt, in the game's prompt lettering.</summary>
    public static void MenuPrompt(IndexedFrame f, TextFont font, int col, int row, string text, int colour) =>
        font.DrawMenuPrompt(f, col * 8, row * 8, text, (byte)colour);

    /// <summary>Text put down one glyph at a time, as the printing routine puts single
    /// characters: each glyph lands with its own shadow before the next.</summary>
    public static void Glyphs(IndexedFrame f, TextFont font, int col, int row, string text, byte colour)
    {
        for (var i = 0; i < text.Length; i++) font.Draw(f, (col + i) * 8, row * 8, text[i].ToString(), colour);
    }

    /// <summary>The chosen row: the font's lit bar where it has one (the narrower list bar when
    /// <paramref name="lift"/>), else the text in the given colour.</summary>
    public static void Lit(IndexedFrame f, TextFont font, int col, int row, string text, int colour, bool lift)
    {
        if (!font.DrawLit(f, col * 8, row * 8, text, lift)) Text(f, font, col, row, text, colour);
    }

    /// <summary>A text window's runs in their draw order: whole runs as <see cref="Whole"/>, the
    /// rest glyph by glyph. <paramref name="glyph"/> may draw a character at a cell itself (the
    /// Amiga's runes) and says whether it did.</summary>
    public static void TextRuns(IndexedFrame f, TextFont font, IReadOnlyList<TextRun> runs, Func<int, int, char, bool>? glyph = null)
    {
        foreach (var run in runs)
        {
            if (run.Whole)
            {
                Whole(f, font, run.Column, run.Row, run.Text, run.Colour);
                // A raw glyph inside a whole run is left blank by the string print; the hook
                // stamps it afterwards.
                if (glyph is not null)
                    for (var i = 0; i < run.Text.Length; i++) glyph(run.Column + i, run.Row, run.Text[i]);
                continue;
            }
            for (var i = 0; i < run.Text.Length; i++)
            {
                if (glyph?.Invoke(run.Column + i, run.Row, run.Text[i]) == true) continue;
                Glyphs(f, font, run.Column + i, run.Row, run.Text[i].ToString(), run.Colour);
            }
        }
    }

    /// <summary>Blanks <paramref name="cells"/> cells of a row, from column <paramref name="col"/>.</summary>
    public static void Clear(IndexedFrame f, int col, int row, int cells) => f.FillRect(col * 8, row * 8, cells * 8, 8, 0);

    /// <summary>A window frame whose edges lie on columns <paramref name="x0"/> and
    /// <paramref name="x1"/> and rows <paramref name="y0"/> and <paramref name="y1"/>; the
    /// inside is left as it is.</summary>
    public static void Box(IndexedFrame f, int x0, int y0, int x1, int y1)
    {
        if (AmigaFrame is { } amiga)
        {
            // The Amiga window takes its inside and puts its pieces around it.
            amiga.Window(f, x0 + 1, y0 + 1, x1 - 1, y1 - 1);
            return;
        }
        HLine(f, y0, x0, x1);
        HLine(f, y1, x0, x1);
        VLine(f, x0, y0, y1);
        VLine(f, x1, y0, y1);
        foreach (var (x, y) in new[] { (x0, y0), (x1, y0), (x0, y1), (x1, y1) }) BraidCell(f, x, y, true);
    }

    /// <summary>A frame line across row <paramref name="row"/>, columns <paramref name="col0"/> to
    /// <paramref name="col1"/>: the Amiga's top piece, or the original's dashed line.</summary>
    public static void HLine(IndexedFrame f, int row, int col0, int col1)
    {
        if (AmigaFrame is { } amiga) { amiga.HLine(f, row, col0, col1); return; }
        for (var col = col0; col <= col1; col++)
        {
            Clear(f, col, row, 1);
            // Six pixels of line and a two-pixel gap in each cell, two pixels thick.
            f.FillRect(col * 8, row * 8 + 3, 6, 2, LineColour);
        }
    }

    /// <summary>A frame line down column <paramref name="col"/>, rows <paramref name="row0"/> to
    /// <paramref name="row1"/>: the Amiga's left piece, or the original's dashed line.</summary>
    public static void VLine(IndexedFrame f, int col, int row0, int row1)
    {
        if (AmigaFrame is { } amiga) { amiga.VLine(f, col, row0, row1); return; }
        for (var row = row0; row <= row1; row++)
        {
            Clear(f, col, row, 1);
            f.FillRect(col * 8 + 3, row * 8, 2, 6, LineColour);
        }
    }

    /// <summary>The braided knot where frame lines meet or end, in the braid's bright colours when
    /// <paramref name="bright"/>, else in its shade; the Amiga's corner piece with its frame.</summary>
    public static void BraidCell(IndexedFrame f, int col, int row, bool bright)
    {
        if (AmigaFrame is { } amiga) { amiga.Corner(f, col, row); return; }
        Clear(f, col, row, 1);
        var colour = bright ? BraidColour : BraidShade;
        // Two strands crossing on the cell's diagonals, over the four line stubs.
        for (var i = 1; i < 7; i++)
        {
            f[col * 8 + i, row * 8 + i] = colour;
            f[col * 8 + 7 - i, row * 8 + i] = colour;
        }
        f.FillRect(col * 8 + 3, row * 8 + 3, 2, 2, LineColour);
    }

    /// <summary>
    /// The party list: a heading, then one row per member from row 4, at most eight, with the
    /// name, armour class and hit points. <paramref name="firstColumn"/> is the list's first
    /// column (1 on a whole page, 17 in the explore screen's right box). The member in
    /// <paramref name="litSlot"/> is lit; the one current is bright; a member the
    /// <paramref name="monster"/> test names (one the encounter holds) is drawn in red; the dead
    /// are dim. <paramref name="asDrawn"/> gives the member as the list last showed it, whose
    /// numbers stand until the list is drawn again, and a name <paramref name="nameHeld"/> holds
    /// keeps that older look too.
    /// </summary>
    public static void PartyList(IndexedFrame f, TextFont font, EclParty? party, int firstColumn = 1, int? litSlot = null,
        Func<EclCharacter, bool>? monster = null, Func<EclCharacter, bool>? nameHeld = null,
        Func<EclCharacter, EclCharacter>? asDrawn = null)
    {
        if (party is null) return;
        // The name takes 15 columns, the armour class ends 18 columns in and the hit points 21.
        int acCol = firstColumn + 18, hpCol = firstColumn + 21;
        Text(f, font, firstColumn, 2, "NAME", 15);
        TextRight(f, font, acCol, 2, "AC", 15);
        TextRight(f, font, hpCol, 2, "HP", 15);
        var current = party.Selected is { } selected && party.ChangedByScript ? selected : party.Current;
        for (var i = 0; i < party.Members.Count && i < 8; i++)
        {
            var live = party.Members[i];
            var shown = asDrawn?.Invoke(live) ?? live;
            var named = nameHeld?.Invoke(live) == true ? shown : live;
            var row = 4 + i;
            Clear(f, firstColumn, row, hpCol - firstColumn + 1);
            var name = named.Name.Length > 15 ? named.Name[..15] : named.Name;
            byte colour = monster?.Invoke(live) == true ? (byte)12
                : shown[InPlay] == 0 ? (byte)8
                : ReferenceEquals(live, current) ? (byte)15
                : (byte)10;
            if (litSlot == i) Lit(f, font, firstColumn, row, name, 15, true);
            else Text(f, font, firstColumn, row, name, colour);
            TextRight(f, font, acCol, row, SixtyMinus(shown[Ac]), colour);
            TextRight(f, font, hpCol, row, shown[Hp].ToString(System.Globalization.CultureInfo.InvariantCulture), colour);
        }
    }
}
