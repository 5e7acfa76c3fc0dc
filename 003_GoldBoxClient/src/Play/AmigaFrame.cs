using GoldBox.Data.Games;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Por;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Play;

// The Amiga's own frame windows, drawn from the five "frame" art pieces: top, bottom, left, right and corner.
public sealed class AmigaFrame
{
	/// <summary>
	/// Indexed by PorAmigaFrame.Piece, in the order the pieces load from frame art 1 to 5.
	/// </summary>
	readonly (int W, int H, byte[] Pixels)[] _pieces;

	// The palette base the pieces were loaded at.
	public byte Zero { get; }

	AmigaFrame((int W, int H, byte[] Pixels)[] pieces, byte zero)
	{
		_pieces = pieces;
		Zero = zero;
	}

	public static AmigaFrame? Load(IGameContent? content, PorArtChoice choice, Func<byte[], int> paletteBase)
	{
		// If any piece is missing or not the Amiga single-frame art, there is no frame at all.
		if (choice != PorArtChoice.Prefer || content == null) return null;
		// All five at their own sizes.
		var loaded = new (int W, int H, byte[] Pixels)[5];
		int palette = 0;
		for (int piece = 0; piece < loaded.Length; piece++)
		{
			var image = content.Art("frame", 1 + piece, choice);
			if (image?.Variant != "amiga" || image.Frames is not { Count: 1 } || image.Frames[0] is not { Items.Count: 1 } frame)
				return null;
			palette = paletteBase(image.PaletteRgb);
			// Each pixel is shifted onto the loaded palette: with a base of 32, value 3 becomes
			// pen 35.
			loaded[piece] = (frame.Width, frame.Height, frame.Items[0].Select(v => (byte)(palette + v)).ToArray());
		}
		return new AmigaFrame(loaded, (byte)palette);
	}

	void Blit(IndexedFrame f, PorAmigaFrame.Piece piece, int dx, int dy, int w, int h, int sx = 0, int sy = 0)
	{
		var (iw, ih, pixels) = _pieces[(int)piece];
		// Drawing stops at the piece's own size, so a span longer than the piece is cut short and
		// not tiled.
		for (int y = 0; y < h && sy + y < ih; y++)
		for (int x = 0; x < w && sx + x < iw; x++)
		{
			int px = dx + x, py = dy + y;
			if (px >= 0 && py >= 0 && px < f.Width && py < f.Height) f[px, py] = pixels[(sy + y) * iw + sx + x];
		}
	}

	// A window whose inside is cols x0..x1, rows y0..y1: the four edges around it, the corners set on top.
	public void Window(IndexedFrame f, int x0, int y0, int x1, int y1)
	{
		// Cells are 8 pixels: an inside of columns 1 to 3 gives a 24-pixel top edge.
		int w = (x1 - x0 + 1) * 8, h = (y1 - y0 + 1) * 8;
		Blit(f, PorAmigaFrame.Piece.Top, x0 * 8, (y0 - 1) * 8, w, 8);
		Blit(f, PorAmigaFrame.Piece.Bottom, x0 * 8, (y1 + 1) * 8, w, 8);
		Blit(f, PorAmigaFrame.Piece.Left, (x0 - 1) * 8, y0 * 8, 8, h);
		Blit(f, PorAmigaFrame.Piece.Right, (x1 + 1) * 8, y0 * 8, 8, h);
		foreach (var (cx, cy) in new[] { (x0 - 1, y0 - 1), (x1 + 1, y0 - 1), (x0 - 1, y1 + 1), (x1 + 1, y1 + 1) })
			Blit(f, PorAmigaFrame.Piece.Corner, cx * 8, cy * 8, 8, 8);
	}

	// A horizontal divider drawn with the top piece, a vertical one with the left piece.
	public void HLine(IndexedFrame f, int row, int col0, int col1) =>
		Blit(f, PorAmigaFrame.Piece.Top, col0 * 8, row * 8, (col1 - col0 + 1) * 8, 8);
	public void VLine(IndexedFrame f, int col, int row0, int row1) =>
		Blit(f, PorAmigaFrame.Piece.Left, col * 8, row0 * 8, 8, (row1 - row0 + 1) * 8);
	public void Corner(IndexedFrame f, int col, int row) => Blit(f, PorAmigaFrame.Piece.Corner, col * 8, row * 8, 8, 8);
}
