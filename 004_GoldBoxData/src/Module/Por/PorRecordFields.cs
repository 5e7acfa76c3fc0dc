/*
 * Holds fixed-layout field tables for five record kinds: a 285-byte and a 422-byte creature
 * layout, 63-byte item-info entries, 9-byte effect entries and 16-byte item-type entries. Each
 * table is a RecordFieldCodec built from name, offset, type and size entries. Decode walks a table
 * to turn record bytes into a JSON object, nesting dotted names such as "abilities.str" into
 * sub-objects. Encode writes any values found at those paths over a copy of the original bytes.
 * Offsets that no entry covers are never decoded, so Encode leaves them unchanged. Examples are
 * bytes 127–130 and 200–255 of the 285-byte layout, and bytes 5–8 of an effect entry. Every offset
 * plus its field size must stay within the record size, or the Slice calls in Decode and Encode
 * throw.
 */
namespace GoldBox.Data.Module.Por;

/// <summary>All record schemas, ported from converter.js.</summary>
public static class PorRecordFields
{
    /// <summary>
    /// Builds a one-byte unsigned field. Decode yields 0–255, and Encode keeps only the low byte of
    /// the int, so 300 would be written as 44. Size() returns 1 for U8 whatever size is passed, so
    /// the 1 here only documents the width. Sixty fields also occupy one byte, but they store 60
    /// minus the value: a stored 50 decodes as 10, and Encode writes 60 − 10 = 50 back. PString
    /// fields spend their first byte on a length, so the 16-byte name holds at most 15 characters.
    /// </summary>
    private static FieldSpec U8(string n, int o) => new(n, o, FieldType.U8, 1);
    /// <summary>
    /// Builds a one-byte signed field. Decode sign-extends through sbyte, so a stored 0xFF reads as
    /// -1. Encode's (byte) cast of -1 writes 0xFF again, so negative values round-trip. This is why
    /// levels, attack bonuses and save bonuses use S8. Values outside -128–127 are cut to their low
    /// byte, so 200 is written as 0xC8 and read back as -56.
    /// </summary>
    private static FieldSpec S8(string n, int o) => new(n, o, FieldType.S8, 1);

    // --- 285-byte BinGoldBox1 PC record (converter.js PcJsonToBin) ---
    public static RecordFieldCodec Creature { get; } = new(285,
        [
        new FieldSpec("name", 0, FieldType.PString, 16), U8("abilities.str", 16), U8("abilities.int", 17), U8("abilities.wis", 18),
        U8("abilities.dex", 19), U8("abilities.con", 20), U8("abilities.cha", 21), U8("abilities.str_exc", 22),
        new FieldSpec("spells.memorized", 23, FieldType.Bytes, 21), U8("spells.camp_hours_code", 44),
        new FieldSpec("thac0_base", 45, FieldType.Sixty, 1), U8("race", 46), U8("class", 47), new FieldSpec("age", 48, FieldType.U16, 1),
        U8("hp.max", 50), new FieldSpec("spells.known", 51, FieldType.Bytes, 56), U8("derived.sweep_level", 107),
        U8("size", 108), U8("saves.paralyzation_poison_death", 109), U8("saves.petrification_polymorph", 110),
        U8("saves.rod_staff_wand", 111), U8("saves.breath_weapon", 112), U8("saves.spell", 113), U8("movement_base", 114),
        U8("level_highest", 115), U8("drain.levels", 116), U8("drain.hp", 117), U8("monster.undead_turn_index", 118),
        U8("thief_skills.pick_pockets", 119), U8("thief_skills.open_locks", 120), U8("thief_skills.find_remove_traps", 121),
        U8("thief_skills.move_silently", 122), U8("thief_skills.hide_in_shadows", 123), U8("thief_skills.hear_noise", 124),
        U8("thief_skills.climb_walls", 125), U8("thief_skills.read_languages", 126), U8("reserved.0x83", 131),
        U8("npc.raw", 132), U8("npc.share_raw", 133),
        new FieldSpec("money.copper", 136, FieldType.U16, 1), new FieldSpec("money.silver", 138, FieldType.U16, 1),
        new FieldSpec("money.electrum", 140, FieldType.U16, 1), new FieldSpec("money.gold", 142, FieldType.U16, 1),
        new FieldSpec("money.platinum", 144, FieldType.U16, 1), new FieldSpec("money.gems", 146, FieldType.U16, 1), new FieldSpec("money.jewelry", 148, FieldType.U16, 1),
        S8("levels.cleric", 150), S8("levels.druid", 151), S8("levels.fighter", 152), S8("levels.paladin", 153),
        S8("levels.ranger", 154), S8("levels.magic-user", 155), S8("levels.thief", 156), S8("levels.monk", 157),
        U8("gender", 158), U8("monster.creature_type", 159), U8("alignment", 160), U8("attacks.primary.attacks_x2", 161),
        U8("attacks.secondary.attacks_x2", 162), U8("attacks.primary.dice", 163), U8("attacks.secondary.dice", 164),
        U8("attacks.primary.sides", 165), U8("attacks.secondary.sides", 166), S8("attacks.primary.bonus", 167),
        S8("attacks.secondary.bonus", 168), new FieldSpec("ac_base", 169, FieldType.Sixty, 1), U8("attacks.str_bonus_allowed", 170),
        U8("byte_0xAB", 171), new FieldSpec("xp", 172, FieldType.U32, 1), U8("item_usability_mask", 176),
        U8("hp.rolled", 177), new FieldSpec("spells.slots", 178, FieldType.Bytes, 6), new FieldSpec("monster.xp_base", 184, FieldType.U16, 1),
        U8("monster.xp_per_rolled_hp", 186), U8("portrait.head", 187), U8("portrait.body", 188), U8("icon.head", 189),
        U8("icon.body", 190), U8("icon.order", 191), U8("icon.size", 192), new FieldSpec("icon.colors", 193, FieldType.Bytes, 6),
        U8("item_count", 199), U8("derived.hands_used", 256), S8("derived.save_bonus", 257), new FieldSpec("derived.encumbrance", 258, FieldType.U16, 1),
        U8("combat.status", 268), U8("combat.in_play", 269), U8("combat.hostile", 270), U8("combat.autocombat", 271),
        new FieldSpec("derived.thac0", 272, FieldType.Sixty, 1), new FieldSpec("derived.ac", 273, FieldType.Sixty, 1),
        new FieldSpec("derived.ac_rear", 274, FieldType.Sixty, 1), U8("derived.attacks.primary.attacks_x2", 275),
        U8("derived.attacks.secondary.attacks_x2", 276), U8("derived.attacks.primary.dice", 277), U8("derived.attacks.secondary.dice", 278),
        U8("derived.attacks.primary.sides", 279), U8("derived.attacks.secondary.sides", 280), S8("derived.attacks.primary.bonus", 281),
        S8("derived.attacks.secondary.bonus", 282), U8("hp.current", 283), U8("derived.movement", 284)
        ]);

    // --- 422-byte CurPC (converter.js CotabPcBinToJson) ---
    public static RecordFieldCodec CotabCreature { get; } = new(422,
        [
        new FieldSpec("name", 0, FieldType.PString, 16), U8("abilities.base.str", 16), U8("abilities.str", 17),
        U8("abilities.base.int", 18), U8("abilities.int", 19), U8("abilities.base.wis", 20), U8("abilities.wis", 21),
        U8("abilities.base.dex", 22), U8("abilities.dex", 23), U8("abilities.base.con", 24), U8("abilities.con", 25),
        U8("abilities.base.cha", 26), U8("abilities.cha", 27), U8("abilities.str_exc", 28), U8("abilities.base.str_exc", 29),
        new FieldSpec("spells.memorized", 30, FieldType.Bytes, 84), S8("spells.camp_hours_code", 114),
        new FieldSpec("thac0_base", 115, FieldType.Sixty, 1), U8("race", 116), U8("class", 117), new FieldSpec("age", 118, FieldType.U16, 1),
        U8("hp.max", 120), new FieldSpec("spells.known", 121, FieldType.Bytes, 100), U8("derived.sweep_level", 221),
        U8("size", 222), U8("saves.paralyzation_poison_death", 223), U8("saves.petrification_polymorph", 224),
        U8("saves.rod_staff_wand", 225), U8("saves.breath_weapon", 226), U8("saves.spell", 227), U8("movement_base", 228),
        U8("level_highest", 229), U8("level_at_change", 230), U8("drain.levels", 231), U8("drain.hp", 232),
        S8("monster.undead_turn_index", 233),
        U8("thief_skills.pick_pockets", 234), U8("thief_skills.open_locks", 235), U8("thief_skills.find_remove_traps", 236),
        U8("thief_skills.move_silently", 237), U8("thief_skills.hide_in_shadows", 238), U8("thief_skills.hear_noise", 239),
        U8("thief_skills.climb_walls", 240), U8("thief_skills.read_languages", 241), U8("reserved.0x83", 246),
        U8("npc.raw", 247), U8("npc.share_raw", 248),
        new FieldSpec("money.copper", 251, FieldType.U16, 1), new FieldSpec("money.silver", 253, FieldType.U16, 1),
        new FieldSpec("money.electrum", 255, FieldType.U16, 1), new FieldSpec("money.gold", 257, FieldType.U16, 1),
        new FieldSpec("money.platinum", 259, FieldType.U16, 1), new FieldSpec("money.gems", 261, FieldType.U16, 1), new FieldSpec("money.jewelry", 263, FieldType.U16, 1),
        S8("levels.cleric", 265), S8("levels.druid", 266), S8("levels.fighter", 267), S8("levels.paladin", 268),
        S8("levels.ranger", 269), S8("levels.magic-user", 270), S8("levels.thief", 271), S8("levels.monk", 272),
        S8("levels_old.cleric", 273), S8("levels_old.druid", 274), S8("levels_old.fighter", 275), S8("levels_old.paladin", 276),
        S8("levels_old.ranger", 277), S8("levels_old.magic-user", 278), S8("levels_old.thief", 279), S8("levels_old.monk", 280),
        U8("gender", 281), U8("monster.creature_type", 282), U8("alignment", 283), U8("attacks.primary.attacks_x2", 284),
        U8("attacks.secondary.attacks_x2", 285), U8("attacks.primary.dice", 286), U8("attacks.secondary.dice", 287),
        U8("attacks.primary.sides", 288), U8("attacks.secondary.sides", 289), S8("attacks.primary.bonus", 290),
        S8("attacks.secondary.bonus", 291), new FieldSpec("ac_base", 292, FieldType.Sixty, 1), U8("attacks.str_bonus_allowed", 293),
        U8("byte_0xAB", 294), new FieldSpec("xp", 295, FieldType.U32, 1), U8("item_usability_mask", 299),
        U8("hp.rolled", 300), new FieldSpec("spells.slots.cleric", 301, FieldType.Bytes, 5), new FieldSpec("spells.slots.druid", 306, FieldType.Bytes, 5),
        new FieldSpec("spells.slots.magic-user", 311, FieldType.Bytes, 5), new FieldSpec("monster.xp_base", 316, FieldType.U16, 1),
        U8("monster.xp_per_rolled_hp", 318), U8("portrait.head", 319), U8("portrait.body", 320), U8("icon.head", 321),
        U8("icon.body", 322), U8("icon.order", 323), U8("icon.size", 324), new FieldSpec("icon.colors", 325, FieldType.Bytes, 6),
        U8("creature_type_flags", 331), U8("item_count", 332), U8("derived.hands_used", 389), S8("derived.save_bonus", 390),
        new FieldSpec("derived.encumbrance", 391, FieldType.U16, 1), U8("cure_disease_uses", 401), new FieldSpec("script_flags", 402, FieldType.Bytes, 3),
        U8("combat.status", 405), U8("combat.in_play", 406), S8("combat.hostile", 407), U8("combat.autocombat", 408),
        new FieldSpec("derived.thac0", 409, FieldType.Sixty, 1), new FieldSpec("derived.ac", 410, FieldType.Sixty, 1),
        new FieldSpec("derived.ac_rear", 411, FieldType.Sixty, 1), U8("derived.attacks.primary.attacks_x2", 412),
        U8("derived.attacks.secondary.attacks_x2", 413), U8("derived.attacks.primary.dice", 414), U8("derived.attacks.secondary.dice", 415),
        U8("derived.attacks.primary.sides", 416), U8("derived.attacks.secondary.sides", 417), S8("derived.attacks.primary.bonus", 418),
        S8("derived.attacks.secondary.bonus", 419), U8("hp.current", 420), U8("derived.movement", 421)
        ]);

    // Run-III BINAR ITEMINFO — converter.js ItemInfoToJson (63-byte item-info entries).
    public static RecordFieldCodec Item { get; } = new(63,
        [
        new FieldSpec("name", 0, FieldType.PString, 41), U8("byte29", 41), U8("type", 46), U8("words.2f", 47), U8("words.30", 48), U8("words.31", 49),
        S8("plus", 50), S8("save_bonus", 51), U8("equipped", 52), U8("hidden_mask", 53), U8("cursed", 54),
        new FieldSpec("weight", 55, FieldType.U16, 1), U8("count", 57), new FieldSpec("value", 58, FieldType.U16, 1),
        new FieldSpec("props", 60, FieldType.Bytes, 3)
        ]);

    // effects.tsr entry.
    public static RecordFieldCodec Effect { get; } = new(9,
        [U8("id", 0), new FieldSpec("minutes", 1, FieldType.U16, 1), U8("param", 3), U8("remove_calls_handler", 4)]);

    // Run-III ITEM.DAT — converter.js ItemTypeToJson.
    public static RecordFieldCodec ItemType { get; } = new(16,
        [
        U8("slot", 0), U8("hands", 1), U8("damage_large.dice", 2), U8("damage_large.sides", 3), S8("damage_large.bonus", 4),
        U8("rate_of_fire_x2", 5), U8("ac_code", 6), U8("weapon_kind", 7), U8("byte8", 8),
        U8("damage_small_medium.dice", 9), U8("damage_small_medium.sides", 10), S8("damage_small_medium.bonus", 11),
        U8("range", 12), U8("usable_mask", 13), U8("weapon_flags", 14), U8("byte15", 15)
        ]);
}
