/*
 * Maps named creature fields to byte offsets inside a fixed-size creature record, with one layout
 * table per record size. A CreatureRef names a field plus an element index; CreatureLayout.Offset
 * resolves it against the chosen layout's slot table, checking that the field exists and the index
 * is in range. A layout is picked from a record's byte length through ForSize, so the two tables
 * differ in both size and which fields they carry. Each layout validates its slots when it is
 * built, so a slot that overruns the record surfaces as a failure during static initialisation of
 * CreatureLayout.
 */
namespace GoldBox.Core.Ecl;

/// <summary>
/// A reference to one element of a creature field, optionally allowed to point past the field's end.
/// </summary>
public readonly record struct CreatureRef(CreatureField Field, int Index, bool PastEnd = false)
{
    /// <summary>
    /// Lets a bare CreatureField stand wherever a reference is expected, addressing element 0 with
    /// PastEnd false.
    /// </summary>
    public static implicit operator CreatureRef(CreatureField f) => new(f, 0);
    /// <summary>
    /// Returns a copy with the index shifted and PastEnd unchanged; no bounds are checked here,
    /// only later in CreatureLayout.Offset.
    /// </summary>
    public static CreatureRef operator +(CreatureRef r, int i) => r with { Index = r.Index + i };
    public static CreatureRef operator -(CreatureRef r, int i) => r with { Index = r.Index - i };
    /// <summary>
    /// Used in exception messages, e.g. a key with index 3 and PastEnd set renders as the key, then
    /// "+3 (past end)".
    /// </summary>
    public override string ToString() => (Index == 0 ? Field.Key : $"{Field.Key}+{Index}") + (PastEnd ? " (past end)" : "");
}

/// <summary>Where a field sits in the creature record: its offset, element count and stride.</summary>
public readonly record struct CreatureSlot(int Offset, int Count, int Stride = 1)
{
    /// <summary>
    /// One past the last byte of the last element, treating each element as one byte: S(17, 6, 2)
    /// gives 17 + 5*2 + 1 = 28, so its elements sit at 17, 19, ... 27.
    /// </summary>
    public int End => Offset + (Count - 1) * Stride + 1;
}

/// <summary>
/// Derives from InvalidOperationException, so handlers for that type also catch missing-field and
/// out-of-range lookups.
/// </summary>
public sealed class CreatureFieldException : InvalidOperationException
{
    public CreatureFieldException(string message) : base(message) { }
}

/// <summary>The byte layout of one variant's creature record.</summary>
public sealed class CreatureLayout
{
    /// <summary>
    /// Indexed by CreatureField.Id; null marks a field this variant does not carry, which is how
    /// Offset and Count tell absent from present.
    /// </summary>
    private readonly CreatureSlot?[] _slots;

    public string Name { get; }
    public int RecordSize { get; }

    /// <summary>
    /// Only record bounds are checked, so slots may overlap: HpMax and SpellsKnown both start at 50
    /// in PoR and at 120 in Curse.
    /// </summary>
    private CreatureLayout(string name, int recordSize, IReadOnlyDictionary<CreatureField, CreatureSlot> slots)
    {
        Name = name; RecordSize = recordSize;
        _slots = new CreatureSlot?[CreatureField.All.Count];
        foreach (var (field, slot) in slots)
        {
            // A negative offset or an End past the record is rejected, e.g. Movement at 284 in the
            // 285-byte PoR record ends at exactly 285 and passes.
            if (slot.Offset < 0 || slot.End > recordSize)
                throw new ArgumentException($"{name}: {field} at 0x{slot.Offset:X} runs past the {recordSize}-byte record");
            _slots[field.Id] = slot;
        }
    }

    /// <summary>
    /// Null when the variant lacks the field, unlike Offset, which throws.
    /// </summary>
    public CreatureSlot? Slot(CreatureField f) => _slots[f.Id];

    /// <summary>Byte offset of a reference. Throws if the variant has no such field or the index is past the end.</summary>
    public int Offset(CreatureRef r)
    {
        // Fields carried only by Curse, such as DruidSlots or ScriptFlags, fail here when resolved
        // against the PoR layout.
        var s = _slots[r.Field.Id] ?? throw new CreatureFieldException($"the {Name} creature record has no field {r.Field}");
        // A past-end reference skips the element count and is only held to the record bounds, so
        // Levels+8 in PoR resolves to 150 + 8 = 158, the byte after the Levels slot.
        if (r.PastEnd)
        {
            var o = s.Offset + r.Index * s.Stride;
            // The unsigned cast makes a negative offset wrap to a large value, so one comparison
            // rejects both negative and too-large results.
            return (uint)o < (uint)RecordSize ? o
                : throw new CreatureFieldException($"{r} is outside the {RecordSize}-byte {Name} creature record");
        }
        // Same unsigned trick for the index: Curse Abilities+5 gives 17 + 5*2 = 27, while
        // Abilities+6 or Abilities-1 throws.
        if ((uint)r.Index >= (uint)s.Count)
            throw new CreatureFieldException($"{r} is past the end of {r.Field} ({s.Count}) in the {Name} creature record");
        return s.Offset + r.Index * s.Stride;
    }

    /// <summary>0 if the variant has no such field.</summary>
    public int Count(CreatureField f) => _slots[f.Id]?.Count ?? 0;

    /// <summary>
    /// The record's byte length is the only thing that selects a layout; any length other than 285
    /// or 422 yields null.
    /// </summary>
    public static CreatureLayout? ForSize(int recordSize) => recordSize switch
    {
        285 => Por,
        422 => Cotab,
        _ => null,
    };

    /// <summary>
    /// Shorthand for the tables below; single-byte fields take the default count and stride of 1.
    /// </summary>
    private static CreatureSlot S(int offset, int count = 1, int stride = 1) => new(offset, count, stride);

    /// <summary>
    /// Multi-byte values such as Experience or the pointers are listed as runs of single-byte
    /// elements, so Experience+2 addresses its third byte, 174. The last slot, Movement at 284,
    /// fills the record exactly.
    /// </summary>
    public static CreatureLayout Por { get; } = new("PoR", 285, new Dictionary<CreatureField, CreatureSlot>
    {
        [CreatureField.Name] = S(0, 16),
        [CreatureField.Abilities] = S(16, 6),
        [CreatureField.StrengthExceptional] = S(22),
        [CreatureField.SpellsMemorised] = S(23, 21),
        [CreatureField.SpellPrepHours] = S(44),
        [CreatureField.Thac0Base] = S(45),
        [CreatureField.Race] = S(46),
        [CreatureField.Class] = S(47),
        [CreatureField.Age] = S(48, 2),
        [CreatureField.HpMax] = S(50),
        [CreatureField.SpellsKnown] = S(50, 57),
        [CreatureField.SweepLevel] = S(107),
        [CreatureField.Size] = S(108),
        [CreatureField.Saves] = S(109, 5),
        [CreatureField.MovementBase] = S(114),
        [CreatureField.LevelHighest] = S(115),
        [CreatureField.DrainLevels] = S(116),
        [CreatureField.DrainHp] = S(117),
        [CreatureField.UndeadTurnIndex] = S(118),
        [CreatureField.ThiefSkills] = S(119, 8),
        [CreatureField.EffectListPointer] = S(127, 4),
        [CreatureField.Unused83] = S(131),
        [CreatureField.Npc] = S(132),
        [CreatureField.TreasureShare] = S(133),
        [CreatureField.Reserved86] = S(134, 2),
        [CreatureField.Money] = S(136, 14),
        [CreatureField.Levels] = S(150, 8),
        [CreatureField.Gender] = S(158),
        [CreatureField.CreatureType] = S(159),
        [CreatureField.Alignment] = S(160),
        [CreatureField.BaseAttacks] = S(161, 2),
        [CreatureField.BaseDice] = S(163, 2),
        [CreatureField.BaseSides] = S(165, 2),
        [CreatureField.BaseBonus] = S(167, 2),
        [CreatureField.AcBase] = S(169),
        [CreatureField.StrBonusAllowed] = S(170),
        [CreatureField.RandomByte] = S(171),
        [CreatureField.Experience] = S(172, 4),
        [CreatureField.ItemUsability] = S(176),
        [CreatureField.HpRolled] = S(177),
        [CreatureField.ClericSlots] = S(178, 3),
        [CreatureField.MageSlots] = S(181, 3),
        [CreatureField.XpBase] = S(184, 2),
        [CreatureField.XpPerRolledHp] = S(186),
        [CreatureField.PortraitHead] = S(187),
        [CreatureField.PortraitBody] = S(188),
        [CreatureField.IconHead] = S(189),
        [CreatureField.IconBody] = S(190),
        [CreatureField.IconOrder] = S(191),
        [CreatureField.IconSize] = S(192),
        [CreatureField.IconColours] = S(193, 6),
        [CreatureField.ItemCount] = S(199),
        [CreatureField.ItemListPointer] = S(200, 4),
        [CreatureField.ReadiedPointers] = S(204, 52),
        [CreatureField.HandsUsed] = S(256),
        [CreatureField.SaveBonus] = S(257),
        [CreatureField.Encumbrance] = S(258, 2),
        [CreatureField.NextPointer] = S(260, 4),
        [CreatureField.CombatPointer] = S(264, 4),
        [CreatureField.Status] = S(268),
        [CreatureField.InPlay] = S(269),
        [CreatureField.Hostile] = S(270),
        [CreatureField.AutoCombat] = S(271),
        [CreatureField.Thac0] = S(272),
        [CreatureField.Ac] = S(273),
        [CreatureField.AcRear] = S(274),
        [CreatureField.Attacks] = S(275, 2),
        [CreatureField.Dice] = S(277, 2),
        [CreatureField.Sides] = S(279, 2),
        [CreatureField.DamageBonus] = S(281, 2),
        [CreatureField.Hp] = S(283),
        [CreatureField.Movement] = S(284),
    });

    /// <summary>
    /// Adds fields PoR lacks and widens others, e.g. SpellsMemorised grows from 21 to 84 bytes.
    /// AbilitiesPermanent and Abilities interleave with stride 2, starting at 16 and 17.
    /// </summary>
    public static CreatureLayout Cotab { get; } = new("Curse", 422, new Dictionary<CreatureField, CreatureSlot>
    {
        [CreatureField.Name] = S(0, 16),
        [CreatureField.AbilitiesPermanent] = S(16, 6, 2),
        [CreatureField.Abilities] = S(17, 6, 2),
        [CreatureField.StrengthExceptional] = S(28),
        [CreatureField.StrengthExceptionalPermanent] = S(29),
        [CreatureField.SpellsMemorised] = S(30, 84),
        [CreatureField.SpellPrepHours] = S(114),
        [CreatureField.Thac0Base] = S(115),
        [CreatureField.Race] = S(116),
        [CreatureField.Class] = S(117),
        [CreatureField.Age] = S(118, 2),
        [CreatureField.HpMax] = S(120),
        [CreatureField.SpellsKnown] = S(120, 101),
        [CreatureField.SweepLevel] = S(221),
        [CreatureField.Size] = S(222),
        [CreatureField.Saves] = S(223, 5),
        [CreatureField.MovementBase] = S(228),
        [CreatureField.LevelHighest] = S(229),
        [CreatureField.LevelAtChange] = S(230),
        [CreatureField.DrainLevels] = S(231),
        [CreatureField.DrainHp] = S(232),
        [CreatureField.UndeadTurnIndex] = S(233),
        [CreatureField.ThiefSkills] = S(234, 8),
        [CreatureField.EffectListPointer] = S(242, 4),
        [CreatureField.Unused83] = S(246),
        [CreatureField.Npc] = S(247),
        [CreatureField.TreasureShare] = S(248),
        [CreatureField.Reserved86] = S(249, 2),
        [CreatureField.Money] = S(251, 14),
        [CreatureField.Levels] = S(265, 8),
        [CreatureField.LevelsOld] = S(273, 8),
        [CreatureField.Gender] = S(281),
        [CreatureField.CreatureType] = S(282),
        [CreatureField.Alignment] = S(283),
        [CreatureField.BaseAttacks] = S(284, 2),
        [CreatureField.BaseDice] = S(286, 2),
        [CreatureField.BaseSides] = S(288, 2),
        [CreatureField.BaseBonus] = S(290, 2),
        [CreatureField.AcBase] = S(292),
        [CreatureField.StrBonusAllowed] = S(293),
        [CreatureField.RandomByte] = S(294),
        [CreatureField.Experience] = S(295, 4),
        [CreatureField.ItemUsability] = S(299),
        [CreatureField.HpRolled] = S(300),
        [CreatureField.ClericSlots] = S(301, 5),
        [CreatureField.DruidSlots] = S(306, 5),
        [CreatureField.MageSlots] = S(311, 5),
        [CreatureField.XpBase] = S(316, 2),
        [CreatureField.XpPerRolledHp] = S(318),
        [CreatureField.PortraitHead] = S(319),
        [CreatureField.PortraitBody] = S(320),
        [CreatureField.IconHead] = S(321),
        [CreatureField.IconBody] = S(322),
        [CreatureField.IconOrder] = S(323),
        [CreatureField.IconSize] = S(324),
        [CreatureField.IconColours] = S(325, 6),
        [CreatureField.CreatureTypeFlags] = S(331),
        [CreatureField.ItemCount] = S(332),
        [CreatureField.ItemListPointer] = S(333, 4),
        [CreatureField.ReadiedPointers] = S(337, 52),
        [CreatureField.HandsUsed] = S(389),
        [CreatureField.SaveBonus] = S(390),
        [CreatureField.Encumbrance] = S(391, 2),
        [CreatureField.NextPointer] = S(393, 4),
        [CreatureField.CombatPointer] = S(397, 4),
        [CreatureField.CureDiseaseUses] = S(401),
        [CreatureField.ScriptFlags] = S(402, 3),
        [CreatureField.Status] = S(405),
        [CreatureField.InPlay] = S(406),
        [CreatureField.Hostile] = S(407),
        [CreatureField.AutoCombat] = S(408),
        [CreatureField.Thac0] = S(409),
        [CreatureField.Ac] = S(410),
        [CreatureField.AcRear] = S(411),
        [CreatureField.Attacks] = S(412, 2),
        [CreatureField.Dice] = S(414, 2),
        [CreatureField.Sides] = S(416, 2),
        [CreatureField.DamageBonus] = S(418, 2),
        [CreatureField.Hp] = S(420),
        [CreatureField.Movement] = S(421),
    });
}
