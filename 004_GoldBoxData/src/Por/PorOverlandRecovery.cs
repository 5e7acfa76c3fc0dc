using System.Buffers.Binary;
using GoldBox.Core.Explore;

namespace GoldBox.Data.Por;

/// <summary>Where the recovery table's pieces sit, as located in the overlay
/// (DS-relative).</summary>
public sealed record PorOverlandRecoveryOffsets(
	int ListA, int CountA, int ListB, int CountB,
	int From, int ToA, int ToB,
	int PanX, int PanY, int Frames,
	(int X, int Y) First, (int X, int Y) Last);

/// <summary>Locates the overland recovery table's code in an overlay and
/// reads its data from the data segment.</summary>
public static class PorOverlandRecovery
{
	// CMP byte [di+disp16],7Fh; JBE; MOV DI,imm16; PUSH DS; PUSH DI;
	// MOV DI,imm16; PUSH DS; PUSH DI.
	static readonly byte?[] ListPattern =
		[0x80, 0xBD, null, null, 0x7F, 0x76, 0x2C, 0xBF, null, null,
			0x1E, 0x57, 0xBF, null, null, 0x1E, 0x57];

	// CMP byte [bp-1],imm8; JNE: the list's last index.
	static readonly byte?[] ListEndPattern = [0x80, 0x7E, 0xFF, null, 0x75];

	// MOV DI,AX; SHL DI,1; PUSH word [di+disp16]: a pan table read.
	static readonly byte?[] PanPattern = [0x8B, 0xF8, 0xD1, 0xE7, 0xFF, 0xB5, null, null];

	// CMP byte [bp-2],imm8; JE: the last frame index.
	static readonly byte?[] FrameEndPattern = [0x80, 0x7E, 0xFE, null, 0x74];

	// MOV AX,imm16; PUSH AX; MOV AX,imm16; PUSH AX; CALL far: a square's coordinates.
	static readonly byte?[] SquarePattern =
		[0xB8, null, null, 0x50, 0xB8, null, null, 0x50, 0x9A];

	/// <summary>
	/// How far before the first list store the departure squares are searched.
	/// </summary>
	const int Reach = 0x80;

	/// <summary>Null unless the overlay holds exactly one recovery rebuild
	/// (four list stores, agreeing counts, one reset) with the departure
	/// squares and pan frames findable.</summary>
	public static PorOverlandRecoveryOffsets? Locate(byte[]? overlay)
	{
		if (overlay is null) return null;
		var seg = Find(overlay, ListPattern, 0, overlay.Length);
		// The rebuild stores its lists four times; any other count is not this code.
		if (seg.Count != 4) return null;

		// Offsets into a ListPattern hit: +2 is the CMP displacement, +8 the first MOV DI
		// immediate, +13 the second.
		int Word(int at) => BinaryPrimitives.ReadUInt16LittleEndian(overlay.AsSpan(at));
		(int X, int Y) Point(int at) => (Word(at + 1), Word(at + 5));

		var (a, b) = (seg[0], seg[1]);
		var counts = (Word(a + 2), Word(b + 2));
		var reset = Word(a + 8);
		var firsts = (Word(a + 13), Word(b + 13));
		// Stores three and four must repeat stores one and two, and all four must share the first
		// DI immediate.
		if (Word(seg[2] + 2) != counts.Item1 || Word(seg[3] + 2) != counts.Item2 ||
			Word(b + 8) != reset || Word(seg[2] + 8) != reset || Word(seg[3] + 8) != reset ||
			Word(seg[2] + 13) != firsts.Item1 || Word(seg[3] + 13) != firsts.Item2) return null;

		// List A's last index lies between the first two stores, list B's between the second and
		// third; the last compare in each window is used.
		var endsA = Find(overlay, ListEndPattern, a, b);
		var endsB = Find(overlay, ListEndPattern, b, seg[2]);
		// Exactly two pan reads: the first is the X table, the second the Y table.
		var pan = Find(overlay, PanPattern, b, seg[2]);
		var end = Find(overlay, FrameEndPattern, b, seg[2]);
		// A's square is the last match within 0x80 bytes before store one; B's is the first within
		// 0x100 bytes after store four.
		var squaresA = Find(overlay, SquarePattern, Math.Max(0, a - Reach), a);
		var squaresB = Find(overlay, SquarePattern, seg[3], Math.Min(overlay.Length, seg[3] + 0x100));
		if (endsA.Count == 0 || endsB.Count == 0 || pan.Count != 2 || end.Count != 1 ||
			squaresA.Count == 0 || squaresB.Count == 0) return null;

		// The immediate is the last index, so CMP [bp-2],7 means 8 frames.
		int frames = overlay[end[0] + 3] + 1;
		return new(counts.Item1, overlay[endsA[^1] + 3] + 1,
			counts.Item2, overlay[endsB[^1] + 3] + 1,
			reset, firsts.Item1, firsts.Item2,
			Word(pan[0] + 6), Word(pan[1] + 6), frames,
			Point(squaresA[^1]), Point(squaresB[0]));
	}

	/// <summary>The located bytes read as the shared recovery table — null
	/// when any leg runs off the image DS covers.</summary>
	public static OverlandRecoveryTables? Read(ReadOnlySpan<byte> ds, PorOverlandRecoveryOffsets o)
	{
		// Every offset is a 16-bit word and every count at most 256, so these sums cannot
		// overflow.
		if (o.ListA + o.CountA > ds.Length || o.ListB + o.CountB > ds.Length ||
			o.From + 16 > ds.Length || o.ToA + 16 > ds.Length || o.ToB + 16 > ds.Length ||
			o.PanX + 2 * o.Frames > ds.Length || o.PanY + 2 * o.Frames > ds.Length) return null;
		var pan = new (int, int)[o.Frames];
		for (var i = 0; i < o.Frames; i++)
			pan[i] = (BinaryPrimitives.ReadUInt16LittleEndian(ds[(o.PanX + 2 * i)..]),
				BinaryPrimitives.ReadUInt16LittleEndian(ds[(o.PanY + 2 * i)..]));
		return new([.. ds.Slice(o.ListA, o.CountA).ToArray()],
			[.. ds.Slice(o.ListB, o.CountB).ToArray()],
			[.. ds.Slice(o.From, 16).ToArray()], [.. ds.Slice(o.ToA, 16).ToArray()],
			[.. ds.Slice(o.ToB, 16).ToArray()], o.First, o.Last, pan);
	}

	static List<int> Find(byte[] code, byte?[] pattern, int from, int to)
	{
		var hits = new List<int>();
		// Stops at both bounds; an empty or reversed range yields no hits.
		for (var i = from; i + pattern.Length <= to && i + pattern.Length <= code.Length; i++)
		{
			var ok = true;
			for (var j = 0; j < pattern.Length && ok; j++)
				ok = pattern[j] is not { } b || code[i + j] == b;
			if (ok) hits.Add(i);
		}
		return hits;
	}
}
