/*
 * Draws text into an IndexedFrame from 8-byte bitmap glyphs, one bit per pixel, with 0x80 as the
 * leftmost column. TextFont keeps its own glyph table and can carry an optional TwoPassFace and an
 * optional ReadableFont. The face paints the letters in a pen and then a one-pixel shadow one
 * column to the right; the readable font's rows replace glyph rows for each character it defines.
 * Draw, DrawString and DrawMenuPrompt use the face when the colour indexes its Pens, and otherwise
 * fall back to the Amiga interface pens found from InterfaceBase, or to the own table. Characters
 * in the raw range made by RawGlyph never go through the face's letter passes.
 */
namespace GoldBox.Core.Explore;

/// <summary>
/// The game's small bitmap font (EXTRACT.md §68): glyphs of 8 bytes, one bit per pixel,
/// MSB leftmost.
/// </summary>
public sealed class TextFont
{
    /// <summary>
    /// Glyphs is indexed by character code times 8, and Pens and Shadows are indexed by the colour
    /// passed to the draw methods, so a colour is only usable on this path while it is below
    /// Pens.Length.
    /// </summary>
    public sealed record TwoPassFace(byte[] Glyphs, byte[] Pens, byte[] Shadows)
    {
        public const int Characters = 256;
        /// <summary>
        /// Codes at or above 256 give an empty row rather than reading past the 256 glyphs; the
        /// code does no case folding, and FaceRow folds only for the readable font.
        /// </summary>
        public byte Row(char c, int y) => c < Characters ? Glyphs[c * 8 + y] : (byte)0;

        // The lit-row pens (bar, letters, shadow), beside the glyph/pen/shadow (§69).
        public LitPens? Lit { get; init; }

        // First Amiga palette index the interface pens sit on; negative if the palette
        // doesn't carry them.
        public int InterfaceBase { get; init; } = -1;
    }

    /// <summary>
    /// Bar fills the strip behind the text, Pen draws the letters and Shadow draws the copy offset
    /// one pixel right.
    /// </summary>
    public sealed record LitPens(byte Bar, byte Pen, byte Shadow);

    /// <summary>
    /// These are the font's own glyphs at 8 bytes each; GlyphOf and OwnRow index them by glyph
    /// number times 8.
    /// </summary>
    readonly byte[] _glyphs;
    public int GlyphCount => _glyphs.Length / 8;

    public TextFont(byte[] glyphs)
    {
        // An empty table is refused as well, so GlyphCount is at least 1.
        if (glyphs.Length == 0 || glyphs.Length % 8 != 0)
            throw new ArgumentException("font data must be whole 8-byte glyphs", nameof(glyphs));
        _glyphs = glyphs;
    }

    /// <summary>
    /// Raw characters sit in the Unicode private use area from 0xE000, so a glyph number can travel
    /// inside a string without colliding with ordinary text.
    /// </summary>
    public static char RawGlyph(byte glyph) => (char)(RawGlyphBase + glyph);

    /// <summary>
    /// This is the inverse of RawGlyph; for example U+E005 gives 5, and every character outside the
    /// 256-wide raw range gives null.
    /// </summary>
    public static byte? RawGlyphNumber(char c)
        => c >= RawGlyphBase && c <= RawGlyphBase + 0xFF ? (byte)(c - RawGlyphBase) : null;

    /// <summary>
    /// Maps a character to an index in the own table, or -1 when none applies.
    /// </summary>
    public int GlyphOf(char c)
    {
        // Lowercase ASCII folds to uppercase, so 'a' draws as 'A'.
        if (c >= 'a' && c <= 'z')
            c = (char)(c - 32);
        // Raw characters keep their full number. Other codes up to 0xFF keep only their low 6
        // bits, so 'A' (65) gives 1, ' ' (32) gives 32 and '0' (48) gives 48. Anything above 0xFF
        // gives -1.
        int index = c >= RawGlyphBase && c <= RawGlyphBase + 0xFF ? c - RawGlyphBase
                  : c <= 0xFF ? c & 63
                  : -1;
        // An index beyond the loaded glyphs counts as no glyph, which DrawOwn draws as a blank
        // cell.
        return index >= GlyphCount ? -1 : index;
    }

    /// <summary>
    /// When set, this drives every face-based draw method; while it is null they return false or
    /// fall back to the own table.
    /// </summary>
    public TwoPassFace? Face { get; set; }

    /// <summary>
    /// The lit-row lettering variant (§69): the bar drawn in <c>Lit.Bar</c>, the letters in
    /// <c>Lit.Pen</c> with a 1px <c>Lit.Shadow</c> to their right. <paramref name="text"/>'s blank
    /// lead is <c>Print No,</c>'s answer margin, so the bar starts after it; list rows get a
    /// narrower, shorter bar. False when this font has no lit pens.
    /// </summary>
    public bool DrawLit(IndexedFrame f, int x, int y, string text, bool listRow)
    {
        // Without lit pens nothing is drawn, so the caller can pick another style.
        if (Face?.Lit is not { } lit)
            return false;
        // Each leading space moves the start 8 pixels right and is dropped, so the bar covers only
        // the visible text.
        int lead = text.Length - text.TrimStart(' ').Length;
        text = text.Substring(lead);
        x += 8 * lead;
        if (text.Length == 0)
            return true;
        // Both ends are inclusive. For 3 characters at x = 100, a list row fills columns 101..123
        // and rows y..y+6, and any other row fills columns 100..124 and rows y..y+8.
        int from = listRow ? x + 1 : x;
        int to = listRow ? x + 8 * text.Length - 1 : x + 8 * text.Length;
        int bottom = listRow ? y + 6 : y + 8;
        // The bar goes down first so that both letter passes land on top of it.
        for (int row = y; row <= bottom; row++)
            for (int col = from; col <= to; col++)
                Put(f, col, row, lit.Bar);
        // The shadow pass runs second, so where it overlaps a letter pixel one column to the
        // right, the shadow pen is what remains.
        Pass(Face, f, x, y, text, lit.Pen);
        Pass(Face, f, x + 1, y, text, lit.Shadow);
        return true;
    }

    /// <summary>Draws in an Amiga pen, odd interface pens taken with their even pair. False when this font has no interface pens.</summary>
    public bool DrawAmiga(IndexedFrame f, int x, int y, string text, int amigaColour)
    {
        // This needs a face whose palette carries the interface pens.
        if (Face is not { InterfaceBase: >= 0 } face)
            return false;
        // Pens below 16 move into the writing range and drop to their even member. For example, 5
        // and 4 both become 20, and 20 with InterfaceBase B draws letters in B+4 and the shadow in
        // B+5.
        int colour = amigaColour < 16 ? amigaColour + 16 - amigaColour % 2 : amigaColour;
        Pass(face, f, x, y, text, (byte)(face.InterfaceBase + colour - 16));
        Pass(face, f, x + 1, y, text, (byte)(face.InterfaceBase + colour - 15));
        return true;
    }

    /// <summary>
    /// A string in the game's own <c>DrawString</c> pens.
    /// <paramref name="colour"/> is the Amiga pen <c>DrawString</c> was given: 0..15 are
    /// interface pens, painted with <paramref name="background"/> underneath;
    /// 16..30 are writing pens from the palette's interface colours, the letters and then
    /// their 1px shadow over cells filled with <paramref name="background"/> (§75).
    /// </summary>
    public bool DrawString(IndexedFrame f, int x, int y, string text, int colour, byte background)
    {
        if (Face is not { } face)
            return false;
        // This is an interface pen the face has entries for, so the two-pass path draws it with
        // the background filled under unlit pixels.
        if (colour < 16 && colour < face.Pens.Length)
        {
            DrawTwoPass(face, f, x, y, text, (byte)colour, background);
            return true;
        }
        // Interface pens beyond the face's tables, pens above 30, and faces with no interface pens
        // are refused without drawing.
        if (colour < 16 || colour > 30 || face.InterfaceBase < 0)
            return false;
        // Every cell, raw characters included, is cleared to the background first, since Pass
        // writes only lit pixels.
        for (int i = 0; i < text.Length; i++)
            for (int r = 0; r < 8; r++)
                for (int d = 0; d < 8; d++)
                    Put(f, x + 8 * i + d, y + r, background);
        // Letters take the even palette entry and the shadow at x+1 takes the next one, drawn
        // last.
        Pass(face, f, x, y, text, (byte)(face.InterfaceBase + colour - 16));
        Pass(face, f, x + 1, y, text, (byte)(face.InterfaceBase + colour - 15));
        return true;
    }

    // DrawString's shadow pass only from fromX rightward (§75).
    public bool DrawPassTwoFrom(IndexedFrame f, int x, int y, string text, int colour, int fromX)
    {
        if (Face is not { } face)
            return false;
        // The shadow pen is chosen the same way as in DrawString: from Shadows for interface pens,
        // or from InterfaceBase + colour - 15 for writing pens.
        byte shadow;
        if (colour < 16 && colour < face.Shadows.Length)
            shadow = face.Shadows[colour];
        else if (colour >= 16 && colour <= 30 && face.InterfaceBase >= 0)
            shadow = (byte)(face.InterfaceBase + colour - 15);
        else
            return false;
        for (int i = 0; i < text.Length; i++)
        {
            // Raw characters are skipped but still take their 8-pixel cell.
            if (RawGlyphNumber(text[i]) is not null)
                continue;
            for (int r = 0; r < 8; r++)
            {
                byte row = FaceRow(face, text[i], r);
                // The test uses the shifted column, so a shadow pixel is drawn only if it lands at
                // fromX or to its right.
                for (int d = 0; d < 8; d++)
                    if ((row & (0x80 >> d)) != 0 && x + 8 * i + d + 1 >= fromX)
                        Put(f, x + 8 * i + d + 1, y + r, shadow);
            }
        }
        return true;
    }

    /// <summary>A line in a pen the face carries, beside the glyph/pen/shadow set (§76).</summary>
    public bool DrawPen(IndexedFrame f, int x, int y, string text, byte pen)
    {
        if (Face is not { } face)
            return false;
        Pass(face, f, x, y, text, pen);
        return true;
    }

    /// <summary>
    /// The game's own menu/list prompt: the shadow at offset +3, the pen at +4;
    /// writing pens 16..30 go through the palette tail's interface colour. Falls back
    /// to <c>Draw</c>.
    /// </summary>
    public void DrawMenuPrompt(IndexedFrame f, int x, int y, string text, byte colour)
    {
        // Here the shadow is drawn first at x+3 and the letters at x+4 on top of it, the reverse
        // of DrawTwoPass's order.
        if (Face is { } face && colour < face.Pens.Length)
        {
            Pass(face, f, x + 3, y, text, face.Shadows[colour]);
            Pass(face, f, x + 4, y, text, face.Pens[colour]);
            return;
        }
        // For writing pens 16..30 the shadow takes the odd entry InterfaceBase + colour - 15, and
        // the letters take the even one.
        if (Face is { InterfaceBase: >= 0 } amiga && colour >= 16 && colour <= 30)
        {
            Pass(amiga, f, x + 3, y, text, (byte)(amiga.InterfaceBase + colour - 15));
            Pass(amiga, f, x + 4, y, text, (byte)(amiga.InterfaceBase + colour - 16));
            return;
        }
        // This is reached only when the face cannot serve the colour, so Draw goes to the own
        // table with no background.
        Draw(f, x, y, text, colour);
    }

    /// <summary>
    /// A single pen pass writes lit pixels only, leaving everything else in the frame untouched.
    /// </summary>
    void Pass(TwoPassFace face, IndexedFrame f, int x, int y, string text, byte pen)
    {
        for (int i = 0; i < text.Length; i++)
        {
            // Raw characters are skipped by the face passes, but the loop index keeps the
            // following characters aligned to their 8-pixel cells.
            if (RawGlyphNumber(text[i]) is not null) continue;
            for (int r = 0; r < 8; r++)
            {
                byte row = FaceRow(face, text[i], r);
                for (int d = 0; d < 8; d++)
                    if ((row & (0x80 >> d)) != 0)
                        Put(f, x + 8 * i + d, y + r, pen);
            }
        }
    }

    /// <summary>
    /// A null background leaves unlit pixels as they are; a value paints the whole 8x8 cell.
    /// </summary>
    public void Draw(IndexedFrame f, int x, int y, string text, byte colour, byte? background = null)
    {
        if (Face is { } face && colour < face.Pens.Length)
        {
            DrawTwoPass(face, f, x, y, text, colour, background);
            return;
        }
        DrawOwn(f, x, y, text, colour, background);
    }

    /// <summary>
    /// The raw range covers 0xE000..0xE0FF, one character for each possible glyph byte.
    /// </summary>
    const int RawGlyphBase = 0xE000;

    /// <summary>
    /// Letters and backgrounds are drawn first for the whole string, then all shadows, so a shadow
    /// is never painted over by the next character's background.
    /// </summary>
    void DrawTwoPass(TwoPassFace face, IndexedFrame f, int x, int y, string text, byte colour, byte? background)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            int cx = x + 8 * i;
            // A raw character is drawn from the own table with colour used directly as the frame
            // value, not looked up through Pens.
            if (RawGlyphNumber(c) is not null)
            {
                DrawOwn(f, cx, y, c.ToString(), colour, background);
                continue;
            }
            for (int r = 0; r < 8; r++)
            {
                byte row = FaceRow(face, c, r);
                for (int d = 0; d < 8; d++)
                {
                    if ((row & (0x80 >> d)) != 0)
                        Put(f, cx + d, y + r, face.Pens[colour]);
                    else if (background.HasValue)
                        Put(f, cx + d, y + r, background.Value);
                }
            }
        }
        // The shadow pass runs over the cells of the first pass, offset one column, and wins
        // wherever it overlaps a lit letter pixel.
        for (int i = 0; i < text.Length; i++)
        {
            if (RawGlyphNumber(text[i]) is not null)
                continue;
            for (int r = 0; r < 8; r++)
            {
                byte row = FaceRow(face, text[i], r);
                for (int d = 0; d < 8; d++)
                    if ((row & (0x80 >> d)) != 0)
                        Put(f, x + 8 * i + d + 1, y + r, face.Shadows[colour]);
            }
        }
    }

    /// <summary>
    /// Pixels outside the frame are dropped, so text may run off any edge.
    /// </summary>
    static void Put(IndexedFrame f, int x, int y, byte v)
    {
        if (x >= 0 && y >= 0 && x < f.Width && y < f.Height) f[x, y] = v;
    }

    /// <summary>
    /// This draws from the own glyph table at 8 pixels per character, with the same clipping as
    /// Put.
    /// </summary>
    void DrawOwn(IndexedFrame f, int x, int y, string text, byte colour, byte? background)
    {
        foreach (char c in text)
        {
            // A -1 result draws an empty row, so an unknown character becomes a blank cell, or a
            // background-filled one when a background is given.
            int g = GlyphOf(c);
            for (int r = 0; r < 8; r++)
            {
                // The row comes from OwnRow, which may substitute the readable font's row for the
                // glyph.
                byte row = g >= 0 ? OwnRow(c, g, r) : (byte)0;
                for (int d = 0; d < 8; d++)
                {
                    int px = x + d, py = y + r;
                    if (px < 0 || py < 0 || px >= f.Width || py >= f.Height) continue;
                    if ((row & (0x80 >> d)) != 0) f[px, py] = colour;
                    else if (background.HasValue) f[px, py] = background.Value;
                }
            }
            x += 8;
        }
    }
    /// <summary>
    /// The readable row wins when it defines the uppercased character; otherwise the face's own row
    /// for the unfolded character is used.
    /// </summary>
    byte FaceRow(TwoPassFace face, char ch, int r)
        => Readable?.Row(ch >= 'a' && ch <= 'z' ? (char)(ch - 32) : ch, r) ?? face.Row(ch, r);

    /// <summary>
    /// The readable row is looked up by the character the glyph number stands for. For example, 'a'
    /// gives glyph 1, which reads as 'A'.
    /// </summary>
    byte OwnRow(char ch, int g, int r)
    {
        // Raw characters always keep the shipped glyph, so callers can still reach the original
        // artwork by number.
        if (Readable is { } readable && RawGlyphNumber(ch) is null
            && ReadableFont.CharacterOfGlyph(g) is { } source && readable.Row(source, r) is { } row)
            return row;
        return _glyphs[g * 8 + r];
    }

    /// <summary>
    /// When null, every character draws from the face or the own table unchanged.
    /// </summary>
    public ReadableFont? Readable { get; set; }
}

/// <summary>
/// Corrected readable lettering for selected characters of the shipped 8x8 font: where a
/// character is set here, its rows are drawn in place of the font's own.
/// </summary>
public sealed class ReadableFont
{
    /// <summary>
    /// Only this single instance exists, since the constructor is private.
    /// </summary>
    public static readonly ReadableFont Instance = new();

    /// <summary>
    /// The table is indexed by ASCII code, and characters without corrections stay null.
    /// </summary>
    readonly byte[]?[] _rows = new byte[128][];

    /// <summary>
    /// The text table is parsed once here into bytes, and any malformed entry stops construction.
    /// </summary>
    ReadableFont()
    {
        foreach (var (ch, text) in Glyphs)
        {
            var rows = text.Split(' ');
            // Each glyph must have 8 space-separated rows of 8 marks, with the last column blank.
            if (rows.Length != 8 || rows.Any(r => r.Length != 8 || r[7] != '.'))
                throw new InvalidOperationException($"readable glyph '{ch}' must be 8 rows of 8 with column 7 empty");
            // Each '#' at position i sets bit 0x80 >> i, so "...##..." becomes 0x18.
            _rows[ch] = rows.Select(r => (byte)r.Select((p, i) => p == '#' ? 0x80 >> i : 0).Sum()).ToArray();
        }
    }

    /// <summary>
    /// Codes of 128 and above are never corrected.
    /// </summary>
    public bool Has(char c) => c < 128 && _rows[c] is not null;
    /// <summary>
    /// A null result tells the callers to fall back to the font's own row.
    /// </summary>
    public byte? Row(char c, int r) => c < 128 && _rows[c] is { } rows ? rows[r] : null;

    // Glyph numbers 1..31 read as 'A'..'_', 0 as '@', and 32..63 as their own ASCII code (§95).
    public static char? CharacterOfGlyph(int g)
        => g is >= 1 and <= 31 ? (char)(g + 64) : g == 0 ? '@' : g is >= 32 and <= 63 ? (char)g : null;

    /// <summary>
    /// This is an expression-bodied property, so every read builds a new array; the constructor
    /// reads it once.
    /// </summary>
    static (char Character, string Rows)[] Glyphs =>
    [
        (' ', "........ ........ ........ ........ ........ ........ ........ ........"),
        ('!', "...##... ...##... ...##... ...##... ...##... ........ ...##... ........"),
        ('"', ".##..##. .##..##. ..#..#.. ........ ........ ........ ........ ........"),
        ('#', "..#..#.. ..#..#.. .######. ..#..#.. .######. ..#..#.. ..#..#.. ........"),
        ('$', "...##... ..#####. .##..... ..####.. .....##. .#####.. ...##... ........"),
        ('&', "..###... .##.##.. ..###... .###..#. .##.##.. .##..##. ..###.#. ........"),
        ('\'', "...##... ...##... ..##.... ........ ........ ........ ........ ........"),
        ('(', "....##.. ...##... ..##.... ..##.... ..##.... ...##... ....##.. ........"),
        (')', "..##.... ...##... ....##.. ....##.. ....##.. ...##... ..##.... ........"),
        ('*', "........ .##..##. ..####.. .######. ..####.. .##..##. ........ ........"),
        ('+', "........ ...##... ...##... .######. ...##... ...##... ........ ........"),
        (',', "........ ........ ........ ........ ........ ...##... ...##... ..##...."),
        ('-', "........ ........ ........ .######. ........ ........ ........ ........"),
        ('.', "........ ........ ........ ........ ........ ...##... ...##... ........"),
        ('/', ".....##. ....##.. ....##.. ...##... ..##.... ..##.... .##..... ........"),
        ('0', "..####.. .##..##. .##.###. .######. .###.##. .##..##. ..####.. ........"),
        ('1', "...##... ..###... ...##... ...##... ...##... ...##... ..####.. ........"),
        ('2', "..####.. .##..##. .....##. ....##.. ...##... ..##.... .######. ........"),
        ('3', "..####.. .##..##. .....##. ...###.. .....##. .##..##. ..####.. ........"),
        ('4', "....##.. ...###.. ..####.. .##.##.. .######. ....##.. ....##.. ........"),
        ('5', ".######. .##..... .#####.. .....##. .....##. .##..##. ..####.. ........"),
        ('6', "..####.. .##..... .##..... .#####.. .##..##. .##..##. ..####.. ........"),
        ('7', ".######. .....##. ....##.. ...##... ...##... ...##... ...##... ........"),
        ('8', "..####.. .##..##. .##..##. ..####.. .##..##. .##..##. ..####.. ........"),
        ('9', "..####.. .##..##. .##..##. ..#####. .....##. .....##. ..####.. ........"),
        (':', "........ ...##... ...##... ........ ...##... ...##... ........ ........"),
        (';', "........ ...##... ...##... ........ ...##... ...##... ..##.... ........"),
        ('<', "....##.. ...##... ..##.... .##..... ..##.... ...##... ....##.. ........"),
        ('=', "........ ........ .######. ........ .######. ........ ........ ........"),
        ('>', "..##.... ...##... ....##.. .....##. ....##.. ...##... ..##.... ........"),
        ('?', "..####.. .##..##. .....##. ....##.. ...##... ........ ...##... ........"),
        ('A', "..####.. .##..##. .##..##. .######. .##..##. .##..##. .##..##. ........"),
        ('B', ".#####.. .##..##. .##..##. .#####.. .##..##. .##..##. .#####.. ........"),
        ('C', "..####.. .##..##. .##..... .##..... .##..... .##..##. ..####.. ........"),
        ('D', ".####... .##.##.. .##..##. .##..##. .##..##. .##.##.. .####... ........"),
        ('E', ".######. .##..... .##..... .#####.. .##..... .##..... .######. ........"),
        ('F', ".######. .##..... .##..... .#####.. .##..... .##..... .##..... ........"),
        ('G', "..####.. .##..##. .##..... .##.###. .##..##. .##..##. ..#####. ........"),
        ('H', ".##..##. .##..##. .##..##. .######. .##..##. .##..##. .##..##. ........"),
        ('I', "..####.. ...##... ...##... ...##... ...##... ...##... ..####.. ........"),
        ('J', ".....##. .....##. .....##. .....##. .##..##. .##..##. ..####.. ........"),
        ('K', ".##..##. .##.##.. .####... .###.... .####... .##.##.. .##..##. ........"),
        ('L', ".##..... .##..... .##..... .##..... .##..... .##..... .######. ........"),
        ('M', "##...##. ###.###. #######. ##.#.##. ##...##. ##...##. ##...##. ........"),
        ('N', ".##..##. .###.##. .######. .##.###. .##..##. .##..##. .##..##. ........"),
        ('O', "..####.. .##..##. .##..##. .##..##. .##..##. .##..##. ..####.. ........"),
        ('P', ".#####.. .##..##. .##..##. .#####.. .##..... .##..... .##..... ........"),
        ('Q', "..####.. .##..##. .##..##. .##..##. .##..##. .##.##.. ..##.##. ........"),
        ('R', ".#####.. .##..##. .##..##. .#####.. .####... .##.##.. .##..##. ........"),
        ('S', "..####.. .##..##. .##..... ..####.. .....##. .##..##. ..####.. ........"),
        ('T', ".######. ...##... ...##... ...##... ...##... ...##... ...##... ........"),
        ('U', ".##..##. .##..##. .##..##. .##..##. .##..##. .##..##. ..####.. ........"),
        ('V', ".##..##. .##..##. .##..##. .##..##. .##..##. ..####.. ...##... ........"),
        ('W', "##...##. ##...##. ##...##. ##.#.##. #######. ###.###. ##...##. ........"),
        ('X', ".##..##. .##..##. ..####.. ...##... ..####.. .##..##. .##..##. ........"),
        ('Y', ".##..##. .##..##. .##..##. ..####.. ...##... ...##... ...##... ........"),
        ('Z', ".######. .....##. ....##.. ...##... ..##.... .##..... .######. ........")
    ];
}
