using GoldBox.Data.Dax;
using GoldBox.Data.Games;
using GoldBox.Data.Por;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Play;

// The Amiga text entry gadget and requester: an inverted highlight over an entry and a boxed prompt with the
// typed text and its caret, drawn with row 24's own palette below RowLine.
public sealed class AmigaGadget
{
	// Each frame or mosaic pen, and pen 0, mapped to its inverted pen in row 24's palette.
	readonly Dictionary<byte, byte> _invert;
	readonly int _lo, _rowLo, _rowHi;
	public const int RowLine = 24 * 8;

	AmigaGadget(Dictionary<byte, byte> invert, int lo, int rowLo, int rowHi) => (_invert, _lo, _rowLo, _rowHi) = (invert, lo, rowLo, rowHi);

	/// <summary>
	/// Above RowLine (pixel row 192) the frame's pens apply. Below it, row 24's pens apply.
	/// </summary>
	byte Pen(int pen, int y) => (byte)((y < RowLine ? _lo : _rowLo) + pen);

	public static AmigaGadget? Load(IGameContent? content, PorArtChoice choice, Func<byte[], int> paletteBase)
	{
		if (choice != PorArtChoice.Prefer || content?.AmigaRow24() is not { } row24 || content.Art("poolrad", 8, choice) is not { Variant: "amiga" } mosaic
			|| content.Art("frame", 1, choice) is not { Variant: "amiga" } frame)
			return null;
		// The frame's sixteen colours, then the mosaic's, with row 24's (pen, 12-bit colour) pairs written over them.
		var palette = new byte[96];
		frame.PaletteRgb.AsSpan(0, 48).CopyTo(palette);
		mosaic.PaletteRgb.AsSpan(0, 48).CopyTo(palette.AsSpan(48));
		var row = (byte[])palette.Clone();
		// Entries come in pairs; an odd trailing value is ignored.
		for (int i = 0; i + 1 < row24.Length; i += 2)
		{
			// The 12-bit colour is split high byte first: 0x0F80 becomes 0x0F, 0x80. It is written
			// at byte 3 times the pen.
			ReadOnlySpan<byte> rgb12 = [(byte)(row24[i + 1] >> 8), (byte)row24[i + 1]];
			AmigaHunks.Rgb12To24(rgb12, 1).CopyTo(row, 3 * row24[i]);
		}
		int lo = paletteBase(frame.PaletteRgb);
		int mosaicBase = paletteBase(mosaic.PaletteRgb);
		// The two halves of row 24's palette are loaded as separate 16-colour palettes.
		int rowLo = paletteBase(row[..48]), rowHi = paletteBase(row[48..]);
		byte Row(int pen) => (byte)(pen < 16 ? rowLo + pen : rowHi + pen - 16);

		// Frame pen p inverts to row pen 31 - p, mosaic pen p to row pen 15 - p. For example,
		// frame pen 2 becomes rowHi + 13.
		var invert = new Dictionary<byte, byte> { [0] = Row(31) };
		for (int pen = 0; pen < 16; pen++)
		{
			// Where the frame and mosaic bases share a pen, the first mapping stays.
			invert.TryAdd((byte)(lo + pen), Row(31 - pen));
			invert.TryAdd((byte)(mosaicBase + pen), Row(15 - pen));
		}
		return new AmigaGadget(invert, lo, rowLo, rowHi);
	}

	public void Invert(IndexedFrame f, int x, int y, int w, int h)
	{
		// Only pens in the map change. Every other pixel is left as it is.
		for (int row = y; row < y + h && row < f.Height; row++)
			for (int col = x; col < x + w && col < f.Width; col++)
				if (col >= 0 && row >= 0 && _invert.TryGetValue(f[col, row], out var inverted))
					f[col, row] = inverted;
	}

	// Inverts an entry's first word (up to a space or underscore), two pixels past its last letter.
	public void Entry(IndexedFrame f, int col, int row, string entry)
	{
		int word = entry.IndexOfAny(new[] { ' ', '_' });
		// "DAGGER +1" ends its word at 6 letters, so 50 pixels are inverted.
		int len = 8 * (word >= 0 ? word : entry.Length) + 2;
		Invert(f, col * 8, row * 8, len, 8);
	}

	// The left offset that centres shown characters in a field width pixels wide, in whole cells.
	public static int TextOffset(int width, int shown) => 8 * Math.Max(0, (width / 8 - shown) / 2);

	// A boxed requester centred on rows 184-203: the prompt on top, the typed text below it with a caret after it.
	public void Requester(IndexedFrame f, TextFont font, string prompt, string typed, int maxChars)
	{
		// An empty prompt still gets a 20-column box for the typed text.
		int textCols = prompt.Length == 0 ? 20 : prompt.Length;
		int width = 8 * textCols + 4;
		// The text is centred on a 320-pixel screen, and the box extends 2 pixels on each side of
		// it.
		int left = (320 - 8 * textCols) / 2;
		bool Frame(int x, int y) => y is 184 or 203 || x == left || x == left + width - 1;
		for (int y = 184; y < 204 && y < f.Height; y++)
			for (int x = Math.Max(0, left); x < left + width && x < f.Width; x++)
				f[x, y] = Frame(x, y) ? Pen(15, y) : (byte)0;
		font.DrawAmiga(f, left + 2, 185, prompt, 26);
		// The typed text gets the prompt's width, or a narrower field centred in the box when fewer characters fit.
		int fieldX = left + 2;
		int showW = 8 * textCols;
		if (maxChars < textCols)
		{
			fieldX = left + (width - 8 * maxChars) / 2;
			showW = 8 * maxChars;
		}
		// One cell is kept free for the caret. With an 80-pixel field, 9 characters show, and
		// longer text shows only its tail.
		int shown = Math.Min(typed.Length, Math.Max(0, showW / 8 - 1));
		typed = typed[^shown..];
		int x0 = fieldX + TextOffset(showW, shown), y0 = 194;
		font.DrawPen(f, x0, y0, typed, Pen(1, y0));
		// The caret is the inverted cell right after the shown text.
		Invert(f, x0 + 8 * shown, y0, 8, 8);
	}
}
