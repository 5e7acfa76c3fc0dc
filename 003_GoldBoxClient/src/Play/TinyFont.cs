using System.Collections.Generic;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Play;

/// <summary>
/// A 3×5 pixel font for the automap's labels and its exported notes: capitals, digits and a few
/// signs, four pixels to a character. Lower case is drawn in capitals; an unknown sign as '?'.
/// </summary>
public static class TinyFont
{
    /// <summary>Pixels from one character to the next.</summary>
    public const int Advance = 4;

    /// <summary>Each glyph's five rows of three pixels, top row first.</summary>
    private static readonly Dictionary<char, string> Glyphs = new()
    {
        ['0'] = "111101101101111", ['1'] = "010110010010111", ['2'] = "111001111100111", ['3'] = "111001011001111",
        ['4'] = "101101111001001", ['5'] = "111100111001111", ['6'] = "111100111101111", ['7'] = "111001010010010",
        ['8'] = "111101111101111", ['9'] = "111101111001111",
        ['A'] = "010101111101101", ['B'] = "110101110101110", ['C'] = "011100100100011", ['D'] = "110101101101110",
        ['E'] = "111100110100111", ['F'] = "111100110100100", ['G'] = "011100101101011", ['H'] = "101101111101101",
        ['I'] = "111010010010111", ['J'] = "001001001101010", ['K'] = "101101110101101", ['L'] = "100100100100111",
        ['M'] = "101111111101101", ['N'] = "110101101101101", ['O'] = "010101101101010", ['P'] = "110101110100100",
        ['Q'] = "010101101110011", ['R'] = "110101110101101", ['S'] = "011100010001110", ['T'] = "111010010010010",
        ['U'] = "101101101101111", ['V'] = "101101101101010", ['W'] = "101101111111101", ['X'] = "101101010101101",
        ['Y'] = "101101010010010", ['Z'] = "111001010100111",
        [' '] = "000000000000000", ['.'] = "000000000000010", [','] = "000000000010100", [':'] = "000010000010000",
        ['-'] = "000000111000000", ['*'] = "000101010101000", ['?'] = "110001010000010", ['!'] = "010010010000010",
        ['\''] = "010010000000000", ['"'] = "101101000000000", ['/'] = "001001010100100", ['('] = "001010010010001",
        [')'] = "100010010010100", ['#'] = "101111101111101", ['+'] = "000010111010000", ['='] = "000111000111000",
        ['<'] = "001010100010001", ['>'] = "100010001010100", ['_'] = "000000000000111",
    };

    /// <summary>Draws the text with its top-left pixel at (x, y); pixels outside the frame are skipped.</summary>
    public static void Draw(IndexedFrame f, int x, int y, string text, int colour)
    {
        foreach (char ch in text)
        {
            if (!Glyphs.TryGetValue(char.ToUpperInvariant(ch), out var rows)) rows = Glyphs['?'];
            for (int i = 0; i < rows.Length; i++)
            {
                int px = x + i % 3, py = y + i / 3;
                if (rows[i] == '1' && px >= 0 && py >= 0 && px < f.Width && py < f.Height)
                    f[px, py] = (byte)colour;
            }
            x += Advance;
        }
    }
}
