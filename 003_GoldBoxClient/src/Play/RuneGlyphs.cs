using GoldBox.Core.Explore;
using GoldBox.Data.Por;
using System.Linq;

namespace GoldBox.Client.Play;

/// <summary>The rune glyphs: an Amiga 8×8 font whose cells include the runes, drawn as pixels into an indexed
/// frame rather than as rendered text.</summary>
public sealed class RuneGlyphs
{
    private readonly byte[][] _cells;

    private RuneGlyphs(byte[][] cells) => _cells = cells;

    /// <summary>The 256 8×8 cells from the loaded Amiga font, its values shifted by the palette base — null when
    /// the content has no such font, leaving the modern font on duty.</summary>
    public static RuneGlyphs Load(GoldBox.Data.Games.IGameContent content, PorArtChoice choice, System.Func<byte[], int> paletteBase)
    {
        // The Engine choice never loads the Amiga font, so the modern font stays on duty.
        var font = choice != PorArtChoice.Engine ? content?.Art("protect", 8, choice) : null;
        // Only a single 8×8 frame of the amiga variant holding at least 256 cells is accepted;
        // anything else gives null.
        if (font is not { Variant: "amiga", Frames.Count: 1 } || font.Frames[0] is not { Width: 8, Height: 8, Items.Count: >= 256 } pic)
            return null;
        var shift = paletteBase(font.PaletteRgb);
        var cells = new byte[256][];
        for (var g = 0; g < cells.Length; g++)
            cells[g] = pic.Items[g].Select(v => v == 0 ? (byte)0 : (byte)(shift + v)).ToArray();
        return new RuneGlyphs(cells);
    }

    /// <summary>One pixel of a glyph (glyph code × x × y), palette-shifted at load.</summary>
    public byte Pixel(int glyph, int x, int y) => _cells[glyph & 0xFF][y * 8 + x];

    /// <summary>Stamps one character at cell (col,row) into the indexed frame. Zero pixels are transparent;
    /// false when the character has no glyph (the caller picks its own fallback).</summary>
    public bool Draw(IndexedFrame f, int col, int row, char ch)
    {
        // A character with no glyph number draws nothing.
        if (TextFont.RawGlyphNumber(ch) is not { } g) return false;
        for (var gy = 0; gy < 8; gy++)
            for (var gx = 0; gx < 8; gx++)
            {
                var px = col * 8 + gx;
                var py = row * 8 + gy;
                // Pixels past the frame's right or bottom edge are dropped, so a cell on the
                // border is clipped.
                if (Pixel(g, gx, gy) is var v and not 0 && px < f.Width && py < f.Height)
                    f[px, py] = v;
            }
        return true;
    }
}
