/*
 * Holds spell data and the bookkeeping of a fight. SpellTable.FromBytes cuts a raw buffer into
 * consecutive 16-byte entries, decodes each with SpellInfo.From into a dictionary, and passes that
 * dictionary to the constructor, which stores ids 1..67 in an array indexed by id. SpellGlobals
 * keeps two byte values and a character reference that is cleared when that character leaves or
 * the party is replaced. FightState gives each character one CombatRecord, created on first
 * request, alongside counters, flags and callbacks for the running fight.
 */
using System;
using System.Collections.Generic;

namespace GoldBox.Core.Game;

/// <summary>
/// The 16-byte entry format of the spell table.
/// </summary>
public readonly record struct SpellInfo(
    byte CastClass, byte Level, byte RangeFixed, byte RangeVar,
    byte DurFixed, byte DurVar, byte Area, byte Target,
    byte Save, byte SaveType, byte Effect, byte WhenCast,
    byte CastTime, byte AiPriority, byte Offensive, byte AiRadius)
{
    /// <summary>
    /// Maps bytes 0..15 to the fields in declaration order; a span shorter than 16 bytes throws
    /// when a missing index is read.
    /// </summary>
    public static SpellInfo From(ReadOnlySpan<byte> b) => new(b[0], b[1], b[2], b[3],
        b[4], b[5], b[6], b[7], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
}

/// <summary>
/// The spell table: entries 1..<see cref="Count"/>; ids outside 0..Count read as empty.
/// </summary>
public sealed class SpellTable
{
    public const int Count = 67;
    /// <summary>Bytes per entry.</summary>
    public const int EntrySize = 16;
    public const int DsOffset = 0x31FA;

    /// <summary>
    /// Has one more slot than Count so an id indexes directly; slot 0 is never filled and stays
    /// default.
    /// </summary>
    private readonly SpellInfo[] _e = new SpellInfo[1 + Count];

    public SpellTable(IReadOnlyDictionary<int, SpellInfo> entries)
    {
        foreach (var (id, e) in entries)
        {
            // Ids outside 1..67 are dropped without error, so a partial or oversized dictionary
            // still builds a table.
            if (id is >= 1 && id <= Count) _e[id] = e;
        }
    }

    /// <summary>From the raw table bytes, entry 1 at offset 0.</summary>
    public static SpellTable FromBytes(ReadOnlySpan<byte> entries1To67)
    {
        var d = new Dictionary<int, SpellInfo>();
        // Stops at the first entry not wholly inside the span: 40 bytes yields entries 1 and 2,
        // because entry 3 would need 48; entries not read stay default.
        for (int n = 1; n <= Count && n * EntrySize <= entries1To67.Length; n++)
        {
            d[n] = SpellInfo.From(entries1To67.Slice((n - 1) * EntrySize, EntrySize));
        }
        return new SpellTable(d);
    }

    /// <summary>
    /// Never throws: id 0 returns the empty slot, and negative ids or ids above 67 return default.
    /// </summary>
    public SpellInfo this[int id] => id is >= 0 and <= Count ? _e[id] : default;
}

public sealed class SpellGlobals
{
    public const byte StartDs4844 = 100;
    public const byte StartDs4845 = 11;

    /// <summary>
    /// Starts equal to the StartDs4844 and StartDs4845 constants.
    /// </summary>
    public byte Ds4844 { get; set; } = 100;
    public byte Ds4845 { get; set; } = 11;

    /// <summary>
    /// A character reference, cleared when that character leaves or the party is replaced.
    /// </summary>
    public GoldBox.Core.Ecl.EclCharacter? Ds6DB5 { get; set; }

    public void MemberLeft(GoldBox.Core.Ecl.EclCharacter c)
    {
        // Compares by reference, so only that exact instance clears the field; a null argument
        // changes nothing.
        if (c is not null && ReferenceEquals(Ds6DB5, c)) Ds6DB5 = null;
    }

    public void PartyReplaced() => Ds6DB5 = null;
}

/// <summary>
/// The per-character combat record, addressed by byte offset.
/// </summary>
public sealed class CombatRecord
{
    public const int Size = 22;

    public const int SpellCast = 0;
    public const int CastAllowed = 1;
    public const int ItemUseAllowed = 2;
    /// <summary>Initiative: sbyte.</summary>
    public const int Initiative = 3;
    public const int AttackPhase = 4;
    public const int SweepBudget = 5;
    public const int Movement = 6;
    public const int Guarding = 7;
    public const int MadeAttack = 8;
    public const int Facing = 9;
    public const int Dying = 14;
    public const int FlankCount = 15;
    public const int FlankSpread = 18;
    public const int NotParty = 19;
    public const int Turned = 16;
    public const int TriedTurning = 17;

    public byte[] Bytes { get; } = new byte[Size];
    /// <summary>
    /// Offsets outside 0..21 throw, since the backing array holds exactly Size bytes.
    /// </summary>
    public byte this[int offset] { get => Bytes[offset]; set => Bytes[offset] = value; }

    /// <summary>
    /// Reinterprets the raw byte at Initiative: stored 0xFF reads as -1, and writing -1 stores 255.
    /// </summary>
    public sbyte InitiativeValue { get => (sbyte)Bytes[3]; set => Bytes[3] = (byte)value; }

    public GoldBox.Core.Ecl.EclCharacter? Other { get; set; }
}

/// <summary>
/// One attack's outcome, as passed to the attack message handlers.
/// </summary>
public readonly record struct AttackMessage(
    GoldBox.Core.Ecl.EclCharacter Attacker, GoldBox.Core.Ecl.EclCharacter Defender,
    int Manner, byte Damage, bool Hit, bool DefenderWasInPlay, bool SpellLost);

/// <summary>The state of a running fight.</summary>
public sealed class FightState
{
    public bool FrontEndPlaysDowned { get; set; }

    public byte[] TeamCount { get; } = new byte[2];

    /// <summary>
    /// The first call for a character stores a fresh zeroed record; later calls return that same
    /// instance, so changes made through it persist.
    /// </summary>
    public CombatRecord Record(GoldBox.Core.Ecl.EclCharacter c) => _records.TryGetValue(c, out var r) ? r : _records[c] = new();

    public byte RoundCounter { get; set; }
    public byte RateX2 { get; set; }
    public bool CalculatingMovement { get; set; }
    public byte PendingDamage { get; set; }
    public byte DamageFlags { get; set; }
    public byte DamageDice { get; set; }
    public sbyte AttackRoll { get; set; }
    public byte HostileHpPercent { get; set; }
    public bool QuickMagic { get; set; }
    public byte TargetBlocked { get; set; }

    /// <summary>The creature or member whose phase is running.</summary>
    public GoldBox.Core.Ecl.EclCharacter? Current { get; set; }

    public Action<AttackMessage>? AttackMessage { get; set; }
    public Action<AttackMessage, bool>? AttackEnd { get; set; }
    public Action<GoldBox.Core.Ecl.EclCharacter, bool>? FleeMessage { get; set; }
    public Action<FlightAnimation>? Flight { get; set; }
    public Action<GoldBox.Core.Ecl.EclCharacter>? Posed { get; set; }

    public byte[] HitsMade { get; } = new byte[3];
    public byte[] AttacksMade { get; } = new byte[3];
    public byte Morale { get; set; } = 0;

    public bool IgnoreObstacles { get; set; }

    /// <summary>
    /// Reference equality keys records by object identity, so two characters that compare equal
    /// still get separate records.
    /// </summary>
    private readonly Dictionary<GoldBox.Core.Ecl.EclCharacter, CombatRecord> _records = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Defaults to NoSound.Instance, so Sound is not null unless a caller assigns null.
    /// </summary>
    public GoldBox.Core.Sound.ISoundSink Sound { get; set; } = GoldBox.Core.Sound.NoSound.Instance;
}

/// <summary>
/// One frame of a flight animation.
/// </summary>
public readonly record struct FlightFrame(int Block, bool Second, bool Mirror);
