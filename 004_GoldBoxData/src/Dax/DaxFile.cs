using System.Buffers.Binary;
namespace GoldBox.Data.Dax;
/// <summary>
/// A DAX file read from the disk: an index, then the run-length compressed blocks.
///
/// File layout:
/// u16 index length, 9 bytes per block { u8 number; i32 offset; u16 comp; u16 raw }, the
/// blocks back to back. The index length does not count its own 2 bytes, and block offsets
/// count from the first byte after the index.
/// </summary>
public sealed class DaxFile
{
private readonly byte[] _data;
private readonly int _base; // first byte of the block area
public string? Path { get; }
public IReadOnlyList<DaxEntry> Entries { get; }
public DaxFile(byte[] data, string? path = null)
{
_data = data;
Path = path;
if (data.Length < 2) throw new DaxFormatException("file too short");
int indexLen = BinaryPrimitives.ReadUInt16LittleEndian(data);
// Zero, a length not a multiple of 9, or an index running past the file is rejected; 3 blocks give
// length 27 and a block area starting at byte 29.
if (indexLen == 0 || indexLen % 9 != 0 || 2 + indexLen > data.Length)
throw new DaxFormatException($"bad index length {indexLen}");
_base = 2 + indexLen;
var entries = new List<DaxEntry>(indexLen / 9);
for (int p = 2; p < 2 + indexLen; p += 9)
{
var e = new DaxEntry(
data[p],
BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(p + 1)),
BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p + 5)),
BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(p + 7)));
// Summed in long so an offset near int.MaxValue cannot wrap past the bounds check; negative
// offsets are rejected first.
if (e.Offset < 0 || (long)_base + e.Offset + e.CompSize > data.Length)
throw new DaxFormatException($"block {e.Id} lies outside the file");
entries.Add(e);
}
Entries = entries;
}
public static DaxFile Open(string path) => new(File.ReadAllBytes(path), path);
public bool Contains(int id) => Entries.Any(e => e.Id == id);
/// <summary>If the index lists a number more than once, the first entry wins.</summary>
public byte[]? Block(int id)
{
foreach (var e in Entries)
if (e.Id == id) return Decode(e);
return null;
}
public byte[] Decode(DaxEntry e) => Unrle(_data.AsSpan(_base + e.Offset, e.CompSize), e.RawSize);
/// <summary>
/// The run-length stream: a control byte below 80 is a literal run of that value plus 1
/// bytes that follow, one of 80 and above repeats the next byte 256 minus its value times;
/// 7f and 80 hang the original decoder and are rejected.
/// </summary>
public static byte[] Unrle(ReadOnlySpan<byte> comp, int rawSize)
{
var raw = new byte[rawSize];
int o = 0, i = 0;
while (i < comp.Length)
{
byte c = comp[i];
if (c == 0x7F || c == 0x80)
throw new DaxFormatException($"control byte {c:X2} (hangs the original decoder)");
if (c < 0x80)
{
// Control 05 copies the next 6 bytes and consumes 7 input bytes.
int n = c + 1;
if (i + 1 + n > comp.Length || o + n > rawSize) throw new DaxFormatException("literal run past the end");
comp.Slice(i + 1, n).CopyTo(raw.AsSpan(o));
o += n;
i += n + 1;
}
else
{
// Control FE repeats the next byte twice, and 81 repeats it 127 times.
int n = 256 - c;
if (i + 1 >= comp.Length || o + n > rawSize) throw new DaxFormatException("repeat run past the end");
raw.AsSpan(o, n).Fill(comp[i + 1]);
o += n;
i += 2;
}
}
// A stream that decodes to fewer bytes than the index size is rejected.
if (o != rawSize) throw new DaxFormatException($"decoded {o} bytes, index says {rawSize}");
return raw;
}
}
