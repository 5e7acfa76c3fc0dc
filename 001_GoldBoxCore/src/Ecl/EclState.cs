using System.Buffers.Binary;

namespace GoldBox.Core.Ecl;

/// <summary>
/// A character's raw record plus its carried items and active effects, with layout-aware field access.
/// </summary>
public sealed class EclCharacter
{
    /// <summary>The 285-byte record.</summary>
    public const int RecordSize = 285;

    /// <summary>SotSB's 439-byte record.</summary>
    public const int SotsbRecordSize = 439;

    /// <summary>
    /// Fixed sizes for item and effect records. The lists below do not enforce them.
    /// </summary>
    public const int ItemRecordSize = 63;
    /// <summary>
    /// Name uses bytes 0 to 15: a length byte and up to 15 characters.
    /// </summary>
    public const int MaxNameLength = 15;    // NAME_LEN = 16 with length byte
    public const int EffectRecordSize = 9;

    /// <summary>The raw record every EclCharacter carries.</summary>
    public byte[] Record { get; }

    /// <summary>Carried item records.</summary>
    public List<byte[]> Items { get; } = new();

    /// <summary>
    /// Empty effect records are ignored. Any record whose first byte equals the id counts, so
    /// duplicates still give true.
    /// </summary>
    public bool HasEffect(byte id) => Effects.Any(e => e.Length > 0 && e[0] == id);

    /// <summary>Active effect records; the first byte is the effect id.</summary>
    public List<byte[]> Effects { get; } = new();

    /// <summary>
    /// The input is copied into a new array of exactly recordSize bytes. A shorter input is
    /// zero-padded and a longer one is cut off.
    /// </summary>
    public EclCharacter(byte[]? record = null, int recordSize = RecordSize, CreatureLayout? layout = null)
    {
        Record = new byte[recordSize];
        if (record != null) record.AsSpan(0, Math.Min(record.Length, recordSize)).CopyTo(Record);
        // Field access through OffsetOf throws CreatureFieldException when no layout is present.
        Layout = layout ?? CreatureLayout.ForSize(recordSize);
    }

    /// <summary>The layout behind this record's size.</summary>
    public CreatureLayout Layout { get; }

    /// <summary>Absolute offset of a normalized field, honoring this record's layout.</summary>
    public int OffsetOf(CreatureRef field) =>
        (Layout ?? throw new CreatureFieldException($"no creature layout for a {Record.Length}-byte record ({field})"))
            .Offset(field);

    /// <summary>Raw byte by absolute record offset.</summary>
    public byte this[int offset] { get => Record[offset]; set => Record[offset] = value; }

    /// <summary>Read/write a logical field, layout aware.</summary>
    public byte this[CreatureRef field] { get => Record[OffsetOf(field)]; set => Record[OffsetOf(field)] = value; }

    /// <summary>
    /// Little-endian: bytes 0x34 then 0x12 read as 0x1234. The offset and offset+1 must both lie
    /// inside Record.
    /// </summary>
    public ushort Word(int offset) => (ushort)(Record[offset] | (Record[offset + 1] << 8));
    public void SetWord(int offset, ushort value)
    {
        // The low byte is stored first, mirroring Word.
        Record[offset] = (byte)value;
        Record[offset + 1] = (byte)(value >> 8);
    }

    /// <summary>Layout-aware word.</summary>
    public ushort Word(CreatureRef field) => Word(OffsetOf(field));

    public void SetWord(CreatureRef field, ushort value) => SetWord(OffsetOf(field), value);

    /// <summary>Layout-aware little-endian dword.</summary>
    public uint DWord(CreatureRef field) => BinaryPrimitives.ReadUInt32LittleEndian(Record.AsSpan(OffsetOf(field), 4));

    /// <summary>
    /// AsSpan throws if fewer than 4 bytes remain after the field's offset.
    /// </summary>
    public void SetDWord(CreatureRef field, uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Record.AsSpan(OffsetOf(field), 4), value);

    /// <summary>Pascal string: length byte + ≤15 chars. Setter truncates.</summary>
    public string Name
    {
        get
        {
            // A corrupt length byte above 15 is clamped, so reads never go past byte 15.
            int len = Math.Min((int)Record[0], MaxNameLength);
            var ch = new char[len];
            for (int i = 0; i < len; i++) ch[i] = (char)Record[1 + i];
            return new string(ch);
        }
        set
        {
            // Characters beyond 15 are dropped. Each character is later cast to a byte, so code
            // points above 255 keep only their low 8 bits.
            var s = value.Length > MaxNameLength ? value[..MaxNameLength] : value;
            // Clears all 16 name bytes so a longer previous name leaves no trailing characters.
            Array.Clear(Record, 0, 16);
            Record[0] = (byte)s.Length;
            for (int i = 0; i < s.Length; i++) Record[1 + i] = (byte)s[i];
        }
    }
}

/// <summary>
/// The player party: the group, who ECL currently acts on, and who the engine last selected.
/// </summary>
public sealed class EclParty
{
    /// <summary>
    /// CurrentIndex is not adjusted when members are added or removed.
    /// </summary>
    public List<EclCharacter> Members { get; } = new();

    /// <summary>Index of the member ECL's party commands act on (-1 none).</summary>
    public int CurrentIndex { get; set; } = -1;

    /// <summary>The engine's own selected member (null = none).</summary>
    public EclCharacter? Selected { get; set; }

    /// <summary>Set when a script changed the party.</summary>
    public bool ChangedByScript { get; set; }

    /// <summary>The engine's current character: <c>Members[CurrentIndex]</c>, or null.</summary>
    public EclCharacter? Current => CurrentIndex >= 0 && CurrentIndex < Members.Count ? Members[CurrentIndex] : null;

    /// <summary>Makes <paramref name="c"/> current; null clears it.</summary>
    public void SetCurrent(EclCharacter? c) => CurrentIndex = c is null ? -1 : Members.IndexOf(c);
}

/// <summary>One target's damage report.</summary>
public readonly record struct EclDamageReport(EclCharacter Target, int Damage, bool Dies);
