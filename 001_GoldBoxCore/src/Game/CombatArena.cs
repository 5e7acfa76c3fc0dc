namespace GoldBox.Core.Game;

// A combat arena: a seven-byte header, with the view's scroll offsets and the
// cursor state, ahead of a 50 by 25 grid of cells.
public sealed class CombatArena
	{
	public const int Width = 50;
	public const int Height = 25;

	// The header before the grid: two signed scroll offsets at 2 and 3, then the
	// cursor byte, its size and its mode.
	public const int HeaderSize = 7;
	/// <summary>
	/// The header plus the grid is 7 + 50 × 25 = 1257 bytes.
	/// </summary>
	public const int Size = HeaderSize + Width * Height;

	// The scroll offsets, signed.
	public sbyte ViewX { get => (sbyte) Bytes[2]; set => Bytes[2] = (byte) value; }
	public sbyte ViewY { get => (sbyte) Bytes[3]; set => Bytes[3] = (byte) value; }

	// The cursor state.
	public byte CursorOn { get => Bytes[4]; set => Bytes[4] = value; }
	public byte CursorSize { get => Bytes[5]; set => Bytes[5] = value; }
	public byte LineMode { get => Bytes[6]; set => Bytes[6] = value; }

	// Whether a cell lies within the grid.
	public static bool InArena(int x, int y) => x >= 0 && x < Width && y >= 0 && y < Height;

	// The whole image, header and grid.
	public byte[] Bytes { get; } = new byte[Size];

	public byte this[int x, int y]
		{
		// Cell (3, 2) is byte 7 + 2 × 50 + 3 = 110. x is not checked against Width, so x = 50
		// reaches the next row's first cell; test with InArena first.
		get => Bytes[HeaderSize + y * Width + x];
		set => Bytes[HeaderSize + y * Width + x] = value;
		}

	// The grid's cells in order, row by row.
	public byte[] Cells() => Bytes.AsSpan(HeaderSize).ToArray();

	// Puts the cursor back: off, one cell wide, mode zero.
	public void ResetHeader()
		{
		CursorOn = 0;
		CursorSize = 1;
		LineMode = 0;
		}
}
