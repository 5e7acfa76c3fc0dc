using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Data.Dax;
using GoldBox.Data.Games;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play;

/// Combat art: the ground tiles of DUNGCOM, WILDCOM and RANDCOM, the monster
/// pictures of CPIC1..CPIC8, the COMSPR sprites and the CHEAD / CBODY party
/// icons, taken from the DOS art or from a chosen art with its own colour
/// base.
public sealed class CombatArt
{
	public IReadOnlyList<CombatPicture> Dungeon { get; private set; } =
		Array.Empty<CombatPicture>();

	public IReadOnlyList<CombatPicture> Wilderness { get; private set; } =
		Array.Empty<CombatPicture>();

	/// The RANDCOM ground tiles, indexed from tile 34.
	public IReadOnlyList<CombatPicture> Rare { get; private set; } =
		Array.Empty<CombatPicture>();

	public const int HitMarker = 11;

	public CombatArt()
	{
	}

	public CombatArt(
		IGameContent? dir,
		PorArtChoice choice = PorArtChoice.Off,
		Func<byte[], int>? paletteBase = null)
	{
		// With no content, UseArt stops after clearing the caches and the lists stay as they were,
		// so Ground returns null.
		_dir = dir;
		UseArt(choice, paletteBase);
	}

	private readonly IGameContent? _dir;
	private PorArtChoice _choice;
	private Func<byte[], int>? _paletteBase;
	public PorArtChoice Choice => _choice;

	public void UseArt(PorArtChoice choice, Func<byte[], int>? paletteBase)
	{
		_choice = choice;
		_paletteBase = paletteBase;
		// Only caches that depend on the chosen art are emptied; _head and _body always hold DOS
		// pictures, so they stay valid across a change of art.
		_cpic.Clear();
		_sprites.Clear();
		_amigaHead.Clear();
		_amigaBody.Clear();
		if (_dir is null)
			return;
		// The DOS lists are loaded first because their counts decide how many chosen tiles
		// SameOrDos keeps.
		var dosD = Items(Single(_dir, "DUNGCOM", 1, PorArtChoice.Off, null), true);
		var dosW = Items(Single(_dir, "WILDCOM", 1, PorArtChoice.Off, null), true);
		Dungeon = SameOrDos(Items(Single(_dir, "DUNGCOM", 1, choice, paletteBase), true), dosD);
		Wilderness = SameOrDos(Items(Single(_dir, "WILDCOM", 1, choice, paletteBase), true), dosW);
		var dosR = Items(Single(_dir, "RANDCOM", 1, PorArtChoice.Off, null), true);
		Rare = SameOrDos(Items(Single(_dir, "RANDCOM", 1, choice, paletteBase), true), dosR);
		// With Amiga art, the colour base of the DUNGCOM picture.
		AmigaGround = choice is PorArtChoice.Amiga &&
			Single(_dir, "DUNGCOM", 1, choice, paletteBase) is var cc && cc is { Item2: > 0 }
				? (byte)cc.Value.Item2
				: null;
	}

	public byte? AmigaGround { get; private set; }

	/// The chosen pictures cut to the DOS count, or the DOS ones when the
	/// chosen folder holds fewer.
	public static List<CombatPicture> SameOrDos(
		List<CombatPicture> chosen, List<CombatPicture> dos) =>
		chosen.Count < dos.Count ? dos : chosen.GetRange(0, dos.Count);

	/// One still picture: the chosen art's single frame with its colour base,
	/// else the DOS picture with base 0.
	private static (DaxPicture Pic, int ColourBase)? Single(
		IGameContent? dir, string file, int id, PorArtChoice choice,
		Func<byte[], int>? paletteBase)
	{
		if (dir is null)
			return null;
		if (choice is not PorArtChoice.Off && paletteBase is not null)
		{
			var art = dir.Art(file, id, choice);
			// Art reported as "dos", animated or multi-frame art falls through to the DOS picture
			// with base 0.
			if (art is not null && art.Variant != "dos" &&
				art.Frames is { Count: 1 } && art.Frames[0] is
				{ Delay: null } pic)
				return (pic, paletteBase(art.PaletteRgb));
		}
		var pictures = dir.Picture(file, id);
		return pictures is { Count: 1 } && pictures[0] is { Delay: null } dos
			? (dos, 0)
			: null;
	}

	/// Pixels shifted by a colour base; zero stays zero unless opaque.
	public static byte[] Rebase(byte[] px, int b, bool opaque) =>
		b == 0
			? px
			: px.Select(v => (byte)(opaque || v != 0 ? b + v : 0)).ToArray();

	private static List<CombatPicture> Items(
		(DaxPicture Pic, int ColourBase)? s, bool opaque)
	{
		if (s is not ({ } one, var b))
			return [];
		return one.Items.Select(px => new CombatPicture(
			one.Width, one.Height, Rebase(px, b, opaque))).ToList();
	}

	/// A picture's first item as a combat picture, its colour base applied.
	private static CombatPicture? One((DaxPicture Pic, int ColourBase)? s)
	{
		if (s is not ({ } pic, var b))
			return null;
		if (pic is not { Items.Count: > 0 })
			return null;
		return new CombatPicture(pic.Width, pic.Height, Rebase(pic.Items[0], b, false));
	}

	private CombatPicture? Cached(
		Dictionary<int, CombatPicture?> cache, string file, int id) =>
		cache.TryGetValue(id, out var c)
			? c
			: cache[id] = One(Single(_dir, file, id, PorArtChoice.Off, null));

	/// Tiles from 34 on are the rare tile (tile - 34).
	public const int RareFirstTile = 34;

	public CombatPicture? Ground(int tile, bool dungeon)
	{
		var dos = dungeon ? Dungeon : Wilderness;
		// Tiles from 34 on always go to Rare, even when the ground list is longer.
		if (tile >= 0 && tile < dos.Count && tile < RareFirstTile)
			return dos[tile];
		var r = tile - RareFirstTile;
		return r >= 0 && r < Rare.Count ? Rare[r] : null;
	}

	/// Character record offsets of the icon head, body, size and colours.
	public const int IconHead = 189;
	public const int IconBody = 190;
	public const int IconSize = 192;
	public const int IconColours = 193;

	/// A monster picture, searched on the named disk first, then on disks 1
	/// to 8; the first one found is kept.
	public CombatPicture? Monster(int picture, bool attack, int disk = 0)
	{
		// Bit 7 of the picture is dropped; the attack picture is 128 further.
		var id = (picture & 0x7F) + (attack ? 128 : 0);
		// The disk goes above the id, so the same picture asked for with different disks is cached
		// apart: disk 3, picture 0x85, no attack gives id 5 and key 0x305.
		var key = (disk << 8) | id;
		if (!_cpic.TryGetValue(key, out var p))
		{
			p = null;
			var order = (disk is >= 1 and <= 8 ? [disk] : Array.Empty<int>())
				.Concat(Enumerable.Range(1, 8));
			foreach (var d in order)
			{
				if (p is not null)
					break;
				var cpic = Single(_dir, $"CPIC{d}", id, _choice, _paletteBase);
				p = One(cpic);
				// A picture without a colour base gets the monster colours.
				if (p is not null && cpic is { Item2: 0 })
					p = p with { Pixels = MonsterColours(p.Pixels) };
			}
			// A miss is cached as null too, so the eight disks are searched only once per key.
			_cpic[key] = p;
		}
		return p;
	}

	/// Index 13 becomes 8; every other index passes through.
	public static byte[] MonsterColours(byte[] px) =>
		px.Select(static v => v == 13 ? (byte)8 : v).ToArray();

	/// A COMSPR sprite, cached.
	public CombatPicture? Sprite(int id) =>
		_sprites.TryGetValue(id, out var s) ? s
			: _sprites[id] = One(Single(_dir, "COMSPR", id, _choice, _paletteBase));

	/// The party icon: the body and head pictures OR'd and coloured through
	/// the character's icon colours; size 2 uses the records 64 further, the
	/// attack pose those 128 further, falling back to the base record.
	public CombatPicture? Party(EclCharacter c, bool attack)
	{
		var amiga = AmigaParty(c, attack);
		if (amiga is not null)
			return amiga;
		// Size 2 adds 64 and the attack pose 128: body byte 0x45, size 2, attacking gives record 5
		// + 64 + 128 = 197, falling back to 5.
		var q = (c[IconSize] == 2 ? 64 : 0) + (attack ? 128 : 0);
		var body = Cached(_body, "CBODY", (c[IconBody] & 0x3f) + q) ??
			Cached(_body, "CBODY", c[IconBody] & 0x3f);
		var head = Cached(_head, "CHEAD", (c[IconHead] & 0x3f) + q) ??
			Cached(_head, "CHEAD", c[IconHead] & 0x3f);
		if (body is null && head is null)
			return null;
		// The icon is built in a 24 x 24 buffer; larger parts are clipped by Or.
		const int w = 24, h = 24;
		var px = new byte[w * h];
		if (body is not null)
			Or(body, px, w, h);
		if (head is not null)
			Or(head, px, w, h);
		// Transparency is taken before the colour map, because a mapped pixel may become 0 and
		// must still be drawn; map[0] stays 0 in any case.
		var clear = px.Select(static v => v == 0).ToArray();
		var colours = ColourMap(c);
		for (var i = 0; i < px.Length; i++)
			px[i] = colours[px[i]];
		return new CombatPicture(w, h, px, clear);
	}

	// The chosen art's party icon: body and head OR'd, each pixel through the
	// character's icon colour map, then shifted by the colour base.
	private CombatPicture? AmigaParty(EclCharacter c, bool attack)
	{
		byte[]? pairs;
		byte[]? bits;
		if (_choice is PorArtChoice.Off ||
			_paletteBase is null ||
			(pairs = _dir?.AmigaIconPairs()) is null ||
			(bits = PorAmigaArt.AmigaIconColours(c.Record.AsSpan(IconColours, 6), pairs)) is null)
			return null;
		var alt = c[IconSize] == 2 ? 1 : 0;
		var body = Amiga(_amigaBody, "CBODY",
			(c[IconBody] & 0x3f) + alt * 64 + (attack ? 128 : 0));
		// The head record takes no attack offset on this path.
		var head = Amiga(_amigaHead, "CHEAD", (c[IconHead] & 0x3f) + alt * 64);
		// Both parts must share one colour base and one width, because the OR works index by index
		// and the result is rebased once with b1.
		if (body is not ({ Items.Count: > 0 } bp, var b1) ||
			head is not ({ Items.Count: > 0 } hp, var b2) || b1 != b2 ||
			bp.Width != hp.Width)
			return null;
		var or = (byte[])bp.Items[0].Clone();
		var hsrc = hp.Items[0];
		for (var i = 0; i < hsrc.Length && i < or.Length; i++)
			or[i] |= hsrc[i];
		var colours = PorAmigaArt.IconColourMap(bits, pairs);
		for (var i = 0; i < or.Length; i++)
			or[i] = colours[or[i] & 0x0F];
		return new CombatPicture(bp.Width, bp.Height, Rebase(or, b1, false));
	}

	private (DaxPicture Pic, int ColourBase)? Amiga(
		Dictionary<int, (DaxPicture Pic, int ColourBase)?> cache,
		string file, int id) =>
		cache.TryGetValue(id, out var v)
			? v
			: cache[id] = Single(_dir, file, id, _choice, _paletteBase) is ({ } x, > 0 and var b)
				? (x, b)
				: null;

	/// OR one picture into a working buffer of width w, clipped to w x h.
	private static void Or(CombatPicture src, byte[] dst, int w, int h)
	{
		for (var y = 0; y < src.Height && y < h; y++)
			for (var x = 0; x < src.Width && x < w; x++)
				dst[y * w + x] |= src.Pixels[y * src.Width + x];
	}

	/// The slots the icon colour bytes fill: each byte's low nibble goes to
	/// its slot, its high nibble to the slot + 8.
	private static readonly int[] PairLow = [1, 2, 3, 4, 6, 7];

	public static byte[] ColourMap(EclCharacter c)
	{
		// Starts as the identity map; slots 0, 5, 8 and 13 are never filled and keep their own
		// index.
		var map = new byte[16];
		for (var i = 0; i < 16; i++)
			map[i] = (byte)i;
		for (var lo = 0; lo < PairLow.Length; lo++)
		{
			var v = c[IconColours + lo];
			map[PairLow[lo]] = (byte)(v & 0x0F);
			map[PairLow[lo] + 8] = (byte)(v >> 4);
		}
		return map;
	}

	/// Draw a picture's visible pixels into the frame, offset and optionally
	/// mirrored, clipped to clip; opaque paints every pixel.
	public static void Draw(
		IndexedFrame f, CombatPicture p, int x, int y, bool mirror,
		(int X, int Y, int Right, int Bottom) clip, bool opaque = false)
	{
		for (var r = 0; r < p.Height; r++)
		{
			var yy = y + r;
			if (yy < clip.Y || yy >= clip.Bottom)
				continue;
			for (var cIdx = 0; cIdx < p.Width; cIdx++)
			{
				var xx = x + cIdx;
				if (xx < clip.X || xx >= clip.Right)
					continue;
				// Clipping uses the destination column; only the source column is reversed when
				// mirrored.
				var sx = mirror ? p.Width - 1 - cIdx : cIdx;
				var i = r * p.Width + sx;
				var v = p.Pixels[i];
				// Clear marks the transparent pixels; without it index 0 is
				// transparent.
				if (!opaque && !(p.Clear is { } clear ? !clear[i] : v != 0))
					continue;
				f[xx, yy] = v;
			}
		}
	}

	/// The same, unmirrored, clipped to the view rectangle.
	public static void Draw(IndexedFrame f, CombatPicture p, int x, int y,
		(int X, int Y, int Right, int Bottom) view, bool opaque = false) => Draw(f, p, x, y, false, view, opaque);

	private readonly Dictionary<int, CombatPicture?> _cpic = [];
	private readonly Dictionary<int, CombatPicture?> _head = [];
	private readonly Dictionary<int, CombatPicture?> _body = [];
	private readonly Dictionary<int, CombatPicture?> _sprites = [];
	private readonly Dictionary<int, (DaxPicture Pic, int ColourBase)?> _amigaHead = [];
	private readonly Dictionary<int, (DaxPicture Pic, int ColourBase)?> _amigaBody = [];
}
