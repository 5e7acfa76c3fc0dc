using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Data.Dax;
using GoldBox.Data.Games;

namespace GoldBox.Data.Por;

/// <summary>The wilderness tileset and the party's marker, as the game's own pictures.
/// SQRPACI.DAX's two 128-tile sheets and ICON.DAX's marker blocks,
/// each 24x24, drawn the way the ECL draws them.</summary>
public sealed class PorOverlandArt
{
	/// <summary>Tiles per sheet in SQRPACI.DAX.</summary>
	public const int SheetTiles = 128;
	/// <summary>Tiles the ECL addresses; one byte.</summary>
	public const int TileCount = 256;
	/// <summary>The sheet BACPAC.DAX rebinds while the party is outdoors.</summary>
	public const int BacpacTiles = 40;
	/// <summary>
	/// Edge of every tile and marker picture; five of them make the 120-pixel view.
	/// </summary>
	const int Size = 24;

	/// <summary>The ICON picture blocks that hold the marker frames.</summary>
	public static readonly int[] MarkerBlocks = [0, 128, 1, 129, 2, 130];

	readonly OverlandPicture?[] _tiles;
	readonly OverlandPicture?[] _outdoor;
	readonly Dictionary<int, OverlandPicture> _marker;

	/// <summary>The 120x120 view of the overland around the party.</summary>
	public IndexedFrame Render(GoldBox.Core.Ecl.EclMemory m, OverlandMap map, int column, int counter)
	{
		var f = new IndexedFrame(120, 120);
		Draw(f, 0, 0, m, map, column, counter);
		return f;
	}

	/// <summary>The overland for the loop's current stage, as a 120x120 frame.</summary>
	public IndexedFrame Render(AreaLoop loop, OverlandMap map, int column)
	{
		var f = new IndexedFrame(120, 120);
		Draw(f, 0, 0, loop, map, column);
		return f;
	}

	/// <summary>Draws the overland for the loop's stage: the viewport around the
	/// party's cell, with the marker drawn a second time at the party's new
	/// position when the memory asks for it.</summary>
	public void Draw(IndexedFrame f, int x, int y, AreaLoop loop, OverlandMap map, int column)
	{
		var m = loop.Memory;
		var counter = loop.MarkerCounter;
		// While the interface is pending, the view uses the bare counter and the marker is drawn
		// over it one step later, always at the party's own facing.
		if (!loop.OverlandInterfacePending)
		{
			if (m.MarkerDrawnTwice)
			{
				// The view's marker goes first at counter+4; the marker drawn next at counter+5
				// lands on top of it.
				Draw(f, x, y, m, map, column, counter + 4, null, m.MarkerFacing);
				var (nx, ny) = Overland.Position(m);
				DrawMarker(f, x, y, Overland.MarkerCell(column, nx, ny), counter + 5,
					m.MarkerFacing ?? m.Position.Facing);
				return;
			}

			// Marker slots only reach the marker on this path.
			Draw(f, x, y, m, map, column, counter + 5, loop.MarkerSlots, m.MarkerFacing);
			return;
		}

		Draw(f, x, y, m, map, column, counter);
		var (qx, qy) = Overland.Position(m);
		DrawMarker(f, x, y, Overland.MarkerCell(column, qx, qy), counter + 1, m.Position.Facing);
	}

	/// <summary>The viewport around the party's position in memory, with the
	/// marker at the given facing or else the party's own.</summary>
	public void Draw(IndexedFrame f, int x, int y, EclMemory m, OverlandMap map, int column, int counter,
		IReadOnlyList<int>? slots = null, byte? facing = null)
	{
		var (px, py) = Overland.Position(m);
		var (left, top) = Overland.ViewOrigin(column, px, py);
		Draw(f, x, y, Overland.ComposeView(map, left, top, m.Read), Overland.MarkerCell(column, px, py),
			counter, facing ?? m.Position.Facing, true, slots);
	}

	/// <summary>The marker picture for a block, or null when it is absent.</summary>
	public OverlandPicture? Marker(int block) => _marker.GetValueOrDefault(block);

	/// <param name="tiles">SQRPACI.DAX sheet 1 (tiles 0..127) then sheet 2
	/// (128..255) — the order ECL addresses them in.</param>
	/// <param name="bacpac">BACPAC.DAX, replacing the first forty outdoors.</param>
	public PorOverlandArt(IReadOnlyList<OverlandPicture> tiles, IReadOnlyList<OverlandPicture> bacpac,
		IReadOnlyDictionary<int, OverlandPicture> marker)
	{
		_tiles = new OverlandPicture?[TileCount];
		for (var i = 0; i < TileCount && i < tiles.Count; i++) _tiles[i] = tiles[i];
		// Outdoor tiles start as the plain sheets, so tiles 40 and up, and any BACPAC slot left
		// empty, fall back to the SQRPACI tile.
		_outdoor = (OverlandPicture?[])_tiles.Clone();
		for (var i = 0; i < BacpacTiles && bacpac is not null && i < bacpac.Count; i++)
			if (bacpac[i] is { } p) _outdoor[i] = p;
		// Copies the entries, so later changes to the caller's dictionary do not reach the marker
		// set.
		_marker = new(marker);
	}

	public bool HasTiles => _tiles.Any(t => t is not null);

	/// <summary>Reads the sheets, BACPAC and the party marker from a game's content;
	/// a key absent from the DAX simply leaves those tiles out.</summary>
	public static PorOverlandArt Load(IGameContent content) =>
		new(Sheets(Tiles(content.Picture("SQRPACI", 1)), Tiles(content.Picture("SQRPACI", 2))),
			Tiles(content.Picture("BACPAC", 1)),
			Markers(b => content.Picture("ICON", b)));

	/// <summary>The two sheets of up to 128 tiles in index order; the second
	/// starts at tile 128.</summary>
	public static OverlandPicture?[] Sheets(
		IReadOnlyList<OverlandPicture> low, IReadOnlyList<OverlandPicture> high)
	{
		var all = new OverlandPicture?[TileCount];
		for (var i = 0; i < SheetTiles && i < low.Count; i++) all[i] = low[i];
		// The second sheet always starts at 128, even when the first is short; the gap stays null
		// and draws as color 0.
		for (var i = 0; i < SheetTiles && i < high.Count; i++) all[SheetTiles + i] = high[i];
		return all;
	}

	/// <summary>
	/// Only a set holding exactly one 24x24 picture is taken; any other shape gives an empty list
	/// and those tiles stay absent. Every pixel is opaque.
	/// </summary>
	public static List<OverlandPicture> Tiles(IReadOnlyList<DaxPicture>? frames) =>
		frames is [{ Width: Size, Height: Size } set]
			? set.Items.Select(px => new OverlandPicture(px.ToArray(), Opaque(px.Length))).ToList()
			: [];

	/// <summary>The marker frames, the first picture of each marker block;
	/// missing or mis-sized picture blocks leave the marker absent.</summary>
	public static Dictionary<int, OverlandPicture> Markers(
		Func<int, IReadOnlyList<DaxPicture>?> block)
	{
		var marker = new Dictionary<int, OverlandPicture>();
		foreach (var b in MarkerBlocks)
			if (block(b) is [{ Width: Size, Height: Size } p] && p.Items is { Count: > 0 })
				marker[b] = MarkerPicture(p.Items[0], 0);
		return marker;
	}

	/// <summary>The paletted mask: zeros are transparent and color 13 reads 0;
	/// a nonzero palette base offsets the opaque pixels.</summary>
	public static OverlandPicture MarkerPicture(byte[] px, int paletteBase)
	{
		var values = new byte[px.Length];
		var opaque = new bool[px.Length];
		for (var i = 0; i < px.Length; i++)
		{
			// Opacity comes from the raw value, so color 13 stays opaque though it is written as
			// 0.
			opaque[i] = px[i] != 0;
			var v = px[i] == 13 ? (byte)0 : px[i];
			// With base 16, pixel 5 becomes 21 and pixel 13 becomes 16; pixel 0 stays 0 and
			// transparent.
			values[i] = paletteBase != 0 && opaque[i] ? (byte)(paletteBase + v) : v;
		}

		return new(values, opaque);
	}

	static bool[] Opaque(int n)
	{
		var o = new bool[n];
		Array.Fill(o, true);
		return o;
	}

	public OverlandPicture? Tile(int index, bool outdoor = true) =>
		(outdoor ? _outdoor : _tiles)[index & 0xff];

	/// <summary>Draws up to 25 tiles as a 5x5 view, missing tiles as color 0,
	/// then the party's marker in its cell.</summary>
	public void Draw(IndexedFrame f, int x, int y, byte[] tiles,
		(int X, int Y) marker, int counter, int facing, bool outdoor = true,
		IReadOnlyList<int>? slots = null)
	{
		// Row-major: i = 7 lands in column 2, row 1, at offset (48, 24).
		for (var i = 0; i < tiles.Length && i < 25; i++)
		{
			var tx = x + Size * (i % 5);
			var ty = y + Size * (i / 5);
			// Missing tiles are filled so that nothing earlier in the frame shows through.
			if (Tile(tiles[i], outdoor) is { } p) Blit(f, p, tx, ty, false, x, y);
			else f.FillRect(tx, ty, Size, Size, 0);
		}
		DrawMarker(f, x, y, marker, counter, facing, slots);
	}

	/// <summary>The resolved viewport cells of an overland map through the
	/// composition, for hosts that draw the tiles and the marker apart.</summary>
	public void DrawTiles(IndexedFrame f, int x, int y, OverlandMap map, int left, int top,
		Func<ushort, ushort> cell)
	{
		var tiles = Overland.ComposeView(map, left, top, cell);
		for (var i = 0; i < tiles.Length && i < 25; i++)
		{
			var tx = x + Size * (i % 5);
			var ty = y + Size * (i / 5);
			if (Tile(tiles[i]) is { } p) Blit(f, p, tx, ty, false, x, y);
			else f.FillRect(tx, ty, Size, Size, 0);
		}
	}

	/// <summary>The party marker at its cell: the frame and its horizontal
	/// flip come from the six-step counter and the heading.</summary>
	public void DrawMarker(IndexedFrame f, int x, int y, (int X, int Y) marker, int counter, int facing,
		IReadOnlyList<int>? slots = null)
	{
		// Keeps negative counters in 0..5: -1 gives step 5.
		var (block, flip) = Overland.MarkerFrame((counter % 6 + 6) % 6, facing, slots);
		if (Marker(block) is { } p)
			Blit(f, p, x + Size * marker.X, y + Size * marker.Y, flip, x, y);
	}

	static void Blit(IndexedFrame f, OverlandPicture p, int x, int y, bool mirrored, int x0, int y0)
	{
		for (var j = 0; j < Size; j++)
		{
			var py = y + j;
			// Clipped to the 120x120 view anchored at (x0, y0) and to the frame, so a marker cell
			// outside the grid draws nothing past the view.
			if (py < y0 || py >= y0 + 120 || py < 0 || py >= f.Height) continue;
			for (var i = 0; i < Size; i++)
			{
				var px = x + i;
				if (px < x0 || px >= x0 + 120 || px < 0 || px >= f.Width) continue;
				// Mirroring reads the row from its far end, column 23 - i.
				var s = j * Size + (mirrored ? 23 - i : i);
				// Transparent pixels leave what is beneath.
				if (p.Opaque[s]) f[px, py] = p.Pixels[s];
			}
		}
	}
}
