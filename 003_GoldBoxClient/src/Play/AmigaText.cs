using GoldBox.Data.Games;
using GoldBox.Data.Por;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Play;

// The Amiga text face: the glyphs from the poolrad/8 mosaic's 256 cells, the content's sixteen text pens and,
// where the content has them, the highlight pens.
public static class AmigaText
{
	public static TextFont.TwoPassFace? Load(IGameContent? content, PorArtChoice choice, Func<byte[], int> paletteBase)
	{
		// Requires exactly 16 pens and at least 256 cells of 8 by 8 in one frame.
		if (choice != PorArtChoice.Prefer || content?.AmigaTextPens() is not { Length: 16 } pens
			|| content.Art("poolrad", 8, choice) is not { Variant: "amiga" } mosaic
			|| mosaic.Frames is not { Count: 1 } || mosaic.Frames[0] is not { Width: 8, Height: 8 } cell
			|| cell.Items is not { Count: >= 256 })
			return null;
		// The content numbers pens from 16 on the mosaic's colours, so pen 16 lands on the
		// mosaic's first loaded colour.
		int basePen = paletteBase(mosaic.PaletteRgb) - 16;
		// Each letter's 8x8 cell packed into eight bytes, leftmost pixel in bit 7.
		var low = new byte[256 * 8];
		for (int letter = 0; letter < 256; letter++)
		for (int y = 0; y < 8; y++)
		for (int x = 0; x < 8; x++)
			if (cell.Items[letter][y * 8 + x] != 0) low[letter * 8 + y] |= (byte)(0x80 >> x);
		TextFont.LitPens? lit = null;
		if (content.AmigaTextHighlight() is { Length: 3 } highlight
			&& content.Art("frame", 1, choice) is { Variant: "amiga" } frame)
		{
			int framePen = paletteBase(frame.PaletteRgb);
			// The first highlight pen counts in the mosaic's numbering, the other two in the
			// frame's.
			lit = new TextFont.LitPens((byte)(basePen + highlight[0]), (byte)(framePen + highlight[1]), (byte)(framePen + highlight[2]));
		}
		// The second pass draws each pen one above the first.
		return new TextFont.TwoPassFace(low, pens.Select(p => (byte)(basePen + p)).ToArray(), pens.Select(p => (byte)(basePen + p + 1)).ToArray())
		{
			Lit = lit,
			InterfaceBase = basePen + 16,
		};
	}
}
