namespace GoldBox.Core.Doors;

/// <summary>
/// The packed wall planes and the door barrier plane of a 16×16 map.
/// </summary>
public static class DoorMap
{
    public const int Size = 16;

    /// <summary>The size of one plane.</summary>
    public const int PlaneSize = 256;

    /// <summary>The offset of the barrier plane: two bits per cardinal face.</summary>
    public const int BarrierPlane = 768;

    /// <summary>Direction 0 north, with +y south and +x east, so direction <c>d</c>'s ahead cell is <c>(x + dx[d], y + dy[d])</c>.</summary>
    private static readonly sbyte[] Dx = [0, 1, 1, 1, 0, -1, -1, -1];

    private static readonly sbyte[] Dy = [-1, -1, 0, 1, 1, 1, 0, -1];

    /// <summary>
    /// &amp; 7 wraps any facing into 0..7: 9 gives 1 and -1 gives 7.
    /// </summary>
    public static int DeltaX(int facing) => Dx[facing & 7];

    public static int DeltaY(int facing) => Dy[facing & 7];

    /// <summary>The bit shift of a facing's two-bit field within its barrier byte. <b>Cardinal facings only.</b></summary>
    private static int Shift(int facing) => facing switch
    {
        0 => 0,
        2 => 2,
        4 => 4,
        6 => 6,
        _ => throw new ArgumentOutOfRangeException(nameof(facing), facing, "cardinal facings only (0, 2, 4, 6)"),
    };

    /// <summary>The wall nibble for a facing: north and east in the first plane, south and west in the second.</summary>
    public static int Wall(ReadOnlySpan<byte> planes, int x, int y, int facing)
    {
        byte b = facing is 0 or 2 ? planes[y * Size + x] : planes[PlaneSize + y * Size + x];
        // North and south take the high nibble, east and west the low one: a first-plane byte 0x3A
        // gives north 3 and east 10.
        return facing is 0 or 4 ? b >> 4 : b & 0xF;
    }

    /// <summary>The barrier on the face: passable where there is no wall, else the face's two barrier bits.</summary>
    public static DoorBarrier FaceBarrier(ReadOnlySpan<byte> planes, int x, int y, int facing)
    {
        // A zero wall returns before Shift, so a diagonal facing only throws when its nibble is
        // nonzero.
        if (Wall(planes, x, y, facing) == 0)
        {
            return DoorBarrier.Passable;
        }

        return (DoorBarrier)((planes[BarrierPlane + y * Size + x] >> Shift(facing)) & 3);
    }

    /// <summary>Whether stepping through the face leaves the map.</summary>
    public static bool LeavesMap(ReadOnlySpan<byte> planes, int x, int y, int facing)
    {
        if (FaceBarrier(planes, x, y, facing) == default)
        {
            return false;
        }

        int sx = x + DeltaX(facing);
        int sy = y + DeltaY(facing);
        return sx < 0 || sx >= Size || sy < 0 || sy >= Size;
    }

    public static bool CanStep(ReadOnlySpan<byte> planes, int x, int y, int facing) =>
        FaceBarrier(planes, x, y, facing) == DoorBarrier.Passable;

    private static void SetFace(Span<byte> planes, int x, int y, int facing, int value)
    {
        // A neighbour off the map is skipped, so opening an edge face writes only the inside cell.
        if (x < 0 || x >= Size || y < 0 || y >= Size)
        {
            return;
        }

        int shift = Shift(facing);
        ref byte cell = ref planes[BarrierPlane + y * Size + x];
        // Clears the two-bit field, then ORs the value in. The value must be 0..3 or it spills
        // into the next facing's field.
        cell = (byte)((cell & ~(3 << shift)) | (value << shift));
    }

    /// <summary>Open the face between the two cells the wall separates, both at once so they never disagree on screen.</summary>
    public static void Open(Span<byte> planes, int x, int y, int facing)
    {
        SetFace(planes, x, y, facing, 1);
        // (facing + 4) % 8 is the opposite facing: east 2 on this cell becomes west 6 on the cell
        // to the east.
        SetFace(planes, x + DeltaX(facing), y + DeltaY(facing), (facing + 4) % 8, 1);
    }

    public static void Seal(Span<byte> planes, int x, int y, int facing)
    {
        int shift = Shift(facing);
        ref byte cell = ref planes[BarrierPlane + y * Size + x];
        // Only this cell's field goes to 0; the neighbour's opposite face keeps its value.
        cell = (byte)(cell & ~(3 << shift));
    }
}
