using System.Buffers.Binary;
namespace GoldBox.Data.Dax;
/// <summary>
/// A picture inside a DAX file: the 17-byte header, 8 CGA bytes and one item per picture.
/// <code>
///   u16 height, u16 width div 8, i16 x, i16 y, u8 item count, 9..16 cga, 17.. items; an item is
///   width/8 * height * 4 bytes, 2 pixels to a byte, width a multiple of 8; an animation is
///   u8 count, then per frame a u32 delay and a picture, back to back
/// </code>
/// </summary>
public sealed class DaxPicture
{
public const int HeaderSize = 17;
public int Width { get; }
public int Height { get; }
public int X { get; }
public int Y { get; }
public IReadOnlyList<byte[]> Items { get; } // one byte per pixel, width*height
public byte[] Cga { get; init; } = new byte[8];
public uint? Delay { get; init; }
private DaxPicture(int w, int h, int x, int y, List<byte[]> items)
{ Width = w; Height = h; X = x; Y = y; Items = items; }
public static DaxPicture Create(int width, int height, int x, int y,
IEnumerable<byte[]> items, byte[]? cga = null, uint? delay = null)
{
// Two pixels go in each byte, and each row takes width/8*4 bytes: width 16 stores 2 in the header
// and uses 8 bytes per row.
if (width % 8 != 0 || width < 0 || height < 0)
throw new DaxFormatException($"picture size {width}×{height}: width must be a multiple of 8");
var list = items.ToList();
if (list.Any(i => i.Length != width * height)) throw new DaxFormatException("picture item of the wrong size");
return new DaxPicture(width, height, x, y, list) { Cga = cga ?? new byte[8], Delay = delay };
}
// ---------------------------------------------------------------- writing
public byte[] Encode()
{
int packed = Width / 8;
int perRow = packed * 4;
int perItem = Height * perRow;
var b = new byte[HeaderSize + Items.Count * perItem];
BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)Height);
BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(2), (ushort)packed);
BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(4), (short)X);
BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(6), (short)Y);
b[8] = (byte)Items.Count;
// Cga needs at least 8 bytes, and they fill header bytes 9 to 16.
Cga.AsSpan(0, 8).CopyTo(b.AsSpan(9));
int p = HeaderSize;
foreach (var item in Items)
for (int i = 0; i < perItem; i++)
b[p++] = (byte)((item[2 * i] << 4) | (item[2 * i + 1] & 0xf));
return b;
}
/// <summary>An animation block: a count, then a delay and a picture per frame.</summary>
public static byte[] EncodeAnimation(IReadOnlyList<DaxPicture> frames)
{
var b = new List<byte> { (byte)frames.Count };
foreach (var f in frames)
{
var d = new byte[4];
// A frame without a delay is written with 0.
BinaryPrimitives.WriteUInt32LittleEndian(d, f.Delay ?? 0);
b.AddRange(d);
b.AddRange(f.Encode());
}
return b.ToArray();
}
// ---------------------------------------------------------------- reading
public static DaxPicture Decode(ReadOnlySpan<byte> b, int offset, out int end)
{
// the header must fit before its fields are read
if (b.Length - offset < HeaderSize) throw new DaxFormatException("picture header past the end");
int height = BinaryPrimitives.ReadUInt16LittleEndian(b[offset..]);
int packed = BinaryPrimitives.ReadUInt16LittleEndian(b[(offset + 2)..]);
int x = BinaryPrimitives.ReadInt16LittleEndian(b[(offset + 4)..]);
int y = BinaryPrimitives.ReadInt16LittleEndian(b[(offset + 6)..]);
int count = b[offset + 8];
int perRow = packed * 4;
long perItem = (long)height * perRow; // 65535*65535*4 overflows an int32
int p = offset + HeaderSize;
// Count times item size is summed in long, and each item expands to twice perItem bytes, which
// must still fit in one array.
if (p + count * perItem > b.Length || (count > 0 && perItem * 2 > int.MaxValue))
throw new DaxFormatException($"picture of {count} items {packed * 8}×{height} past the end");
int inum = (int)perItem;
var items = new List<byte[]>(count);
for (int n = 0; n < count; n++)
{
var item = new byte[packed * 8 * height];
var src = b.Slice(p, inum);
for (int i = 0; i < inum; i++)
{ item[2 * i] = (byte)(src[i] >> 4); item[2 * i + 1] = (byte)(src[i] & 0xf); }
items.Add(item);
p += inum;
}
end = p;
return new DaxPicture(packed * 8, height, x, y, items) { Cga = b.Slice(offset + 9, 8).ToArray() };
}
public static DaxPicture Decode(ReadOnlySpan<byte> block)
{
var p = Decode(block, 0, out int end);
if (end != block.Length)
throw new DaxFormatException($"picture block has {block.Length - end} bytes after its items");
return p;
}
/// <summary>
/// Animations have no flag in the block: walk the frames and look whether they then end
/// exactly at the end of the block.
/// </summary>
public static bool IsAnimation(ReadOnlySpan<byte> b)
{
// The shortest animation is a count byte, a 4-byte delay and a 17-byte header, 22 bytes in all; a
// count of 0 is never an animation.
if (b.Length < HeaderSize + 5 || b[0] == 0) return false;
long p = 1;
for (int f = 0; f < b[0]; f++)
{
if (p + 4 + HeaderSize > b.Length) return false;
int h = BinaryPrimitives.ReadUInt16LittleEndian(b[(int)(p + 4)..]);
int packed = BinaryPrimitives.ReadUInt16LittleEndian(b[(int)(p + 6)..]);
// A frame is 4 + 17 + items*height*packed*4 bytes, with the item count at header byte 8; long
// arithmetic keeps 255 large frames from wrapping.
p += 4 + HeaderSize + (long)b[(int)(p + 4 + 8)] * h * packed * 4;
}
return p == b.Length;
}
public static IReadOnlyList<DaxPicture> DecodeFrames(ReadOnlySpan<byte> b)
{
// A block that does not end exactly on a frame boundary is decoded as one picture with no delay.
if (!IsAnimation(b)) return new[] { Decode(b) };
var frames = new List<DaxPicture>(b[0]);
int p = 1;
for (int f = 0; f < b[0]; f++)
{
uint delay = BinaryPrimitives.ReadUInt32LittleEndian(b[p..]);
// Decode passes back through p the position of the next frame's delay.
var pic = Decode(b, p + 4, out p);
frames.Add(new DaxPicture(pic.Width, pic.Height, pic.X, pic.Y, pic.Items.ToList()) { Delay = delay, Cga = pic.Cga });
}
return frames;
}
/// <summary>The items as 8×8 tiles, 64 bytes each, back to back.</summary>
public byte[] AsTiles()
{
if (Width != 8 || Height != 8)
throw new DaxFormatException($"8×8 tiles expected, picture is {Width}×{Height}");
var tiles = new byte[Items.Count * 64];
for (int i = 0; i < Items.Count; i++) Items[i].CopyTo(tiles, i * 64);
return tiles;
}
}
