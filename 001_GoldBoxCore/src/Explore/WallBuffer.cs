using System;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Explore;

/// <summary>
/// The wall-bitmap buffer. Three slots, holding 5 wall types each; nothing is copied
/// between slots, the 15 types are addressed in place.
/// </summary>
public sealed class WallBuffer
{
    public const int Slots = 3;
    public const int WallsPerSlot = 5;
    /// <summary>
    /// 780 = 5 wall types × 156 bytes. The buffer is therefore 2340 bytes, and wall types 1..15
    /// tile it end to end.
    /// </summary>
    public const int SlotSize = 780;

    readonly byte[] _data = new byte[Slots * SlotSize];
    public ReadOnlySpan<byte> Data => _data;

    /// <summary>The 156 bytes of wall type 1..15; <c>(walltype − 1) / 5</c> picks the slot.</summary>
    public ReadOnlySpan<byte> Wall(int wallType)
    {
        if (wallType is < 1 or > Slots * WallsPerSlot)
            throw new ArgumentOutOfRangeException(nameof(wallType), wallType, "wall types are 1..15");
        // Type 6 starts at byte 780, the first byte of slot 2, so the offset alone selects the
        // slot.
        return _data.AsSpan((wallType - 1) * ViewLayout.WallRecordSize, ViewLayout.WallRecordSize);
    }

    public int?[] SetIds { get; } = new int?[Slots];

    public int Load(int slot, int setId, ReadOnlySpan<byte> record, SymbolSet symbols)
    {
        if (slot is < 1 or > Slots) throw new ArgumentOutOfRangeException(nameof(slot), slot, "wall slots are 1..3");
        // A record must be one or more whole slots, and its blocks fill consecutive slots starting
        // at slot. For example, 2 blocks from slot 2 fill slots 2 and 3, while 2 blocks from slot
        // 3 throw.
        if (record.Length == 0 || record.Length % SlotSize != 0)
            throw new FormatException($"WALLDEF record of {record.Length} bytes is not a multiple of {SlotSize}");
        int blocks = record.Length / SlotSize;
        if (slot + blocks - 1 > Slots) throw new FormatException($"WALLDEF record of {blocks} blocks does not fit from slot {slot}");

        // Bytes at or above the threshold are shifted by the slot's delta, and the byte cast wraps
        // the sum modulo 256. Bytes below the threshold stay as loaded.
        int delta = symbols.SlotDelta(slot);
        for (int b = 0; b < blocks; b++)
        {
            var dest = _data.AsSpan((slot - 1 + b) * SlotSize, SlotSize);
            record.Slice(b * SlotSize, SlotSize).CopyTo(dest);
            for (int i = 0; i < dest.Length; i++)
                if (dest[i] >= symbols.RebaseThreshold) dest[i] = (byte)(dest[i] + delta);
            // Every block of one record gets the same set id.
            SetIds[slot - 1 + b] = setId;
        }
        return blocks;
    }

    /// <summary>
    /// Zeroes the slot; zero symbols are never drawn, so the slot contributes nothing.
    /// </summary>
    public void Clear(int slot)
    {
        if (slot is < 1 or > Slots) throw new ArgumentOutOfRangeException(nameof(slot), slot, "wall slots are 1..3");
        _data.AsSpan((slot - 1) * SlotSize, SlotSize).Clear();
        SetIds[slot - 1] = null;
    }
}

/// <summary>
/// The wall words <c>EXTRA</c> saves — the wall set in each slot and which slot each
/// set occupies; 0xFFFF marks an empty entry.
/// </summary>
public sealed class WallSetCache
{
    public const ushort SaveSetCell = 19194;
    public const ushort SaveSlotCell = 19197;

    readonly ushort[] _set = new ushort[3];
    readonly ushort[] _slot = new ushort[3];

    /// <summary>
    /// Initially slot 1 holds set 0 in slot 1, and slots 2 and 3 are marked empty.
    /// </summary>
    public WallSetCache() { _set[1] = _set[2] = _slot[1] = _slot[2] = 0xFFFF; _slot[0] = 1; }

    /// <summary>
    /// Zero sets every word to 0, not to the 0xFFFF empty marker.
    /// </summary>
    public void Zero() { Array.Clear(_set); Array.Clear(_slot); }

    /// <summary>
    /// Slots are numbered 1..3; any other value throws IndexOutOfRangeException.
    /// </summary>
    public ushort Set(int slot) => _set[slot - 1];
    public ushort Slot(int slot) => _slot[slot - 1];

    public void Loaded(int slot, int set, int blocks)
    {
        // Every slot the record covers is first marked empty; then only the first slot records the
        // set and its own slot number.
        for (int b = 0; b < blocks; b++) { _set[slot - 1 + b] = _slot[slot - 1 + b] = 0xFFFF; }
        // Set 10 is stored as 0, and any other set keeps only its low byte.
        _set[slot - 1] = (ushort)(set == 10 ? 0 : set & 0xFF);
        _slot[slot - 1] = (ushort)slot;
    }

    public void Emptied(int slot) { _set[slot - 1] = _slot[slot - 1] = 0xFFFF; }

    public void Restore(EclMemory m)
    {
        // This reads words 19194..19196 as sets and 19197..19199 as slots, the same cells WriteTo
        // writes.
        for (int s = 1; s <= 3; s++)
        { _set[s - 1] = m.Read((ushort)(19193 + s)); _slot[s - 1] = m.Read((ushort)(19196 + s)); }
    }

    public void WriteTo(EclMemory m)
    {
        for (int n = 0; n < 3; n++)
        { m.Write((ushort)(SaveSetCell + n), _set[n]); m.Write((ushort)(SaveSlotCell + n), _slot[n]); }
    }
}
