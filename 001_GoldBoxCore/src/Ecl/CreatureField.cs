/*
 * Defines a fixed registry of named creature fields, each a single static instance identified by a
 * dotted key string. Each instance adds itself to a shared static list as it is constructed, and
 * its Id is its position in that list. Ids therefore follow the order in which the static fields
 * are declared. The + and − operators and PastEnd combine a field with an offset to build a
 * CreatureRef. ToString returns the key, so a field prints as its key.
 */
using System.Collections.Generic;
using System.Linq;

namespace GoldBox.Core.Ecl;

/// <summary>
/// A field of a loaded creature, named by its key.
/// </summary>
public sealed class CreatureField
{
    /// <summary>
    /// The constructor does not check keys for uniqueness, so two fields given the same key would
    /// still get separate Ids.
    /// </summary>
    public string Key { get; }
    /// <summary>
    /// The Id is the count of the list at construction time: Name gets 0, Abilities 1 and
    /// StrengthExceptional 2, so All[f.Id] is f for every field.
    /// </summary>
    internal int Id { get; }
    /// <summary>
    /// The constructor is private, so the static fields below are the only entries in the registry,
    /// and they are registered in declaration order.
    /// </summary>
    CreatureField(string key) { Key = key; Id = AllFields.Count; AllFields.Add(this); }
    /// <summary>
    /// Returns the list itself, typed as read-only, rather than a separate collection.
    /// </summary>
    public static IReadOnlyList<CreatureField> All => AllFields;
    /// <summary>
    /// This must stay declared above the first field instance. Static initializers run in textual
    /// order, so if it were moved below Name, each constructor would call Add on a null list and
    /// type initialisation would fail.
    /// </summary>
    readonly static List<CreatureField> AllFields = [];
    public override string ToString() => Key;

    /// <summary>
    /// For example, Levels + 2 builds a CreatureRef with offset 2 and the flag false, the same flag
    /// that − passes.
    /// </summary>
    public static CreatureRef operator +(CreatureField f, int index) => new(f, index, false);
    /// <summary>
    /// Negates the index, so f − 3 builds the same reference as f + (−3).
    /// </summary>
    public static CreatureRef operator -(CreatureField f, int index) => new(f, -index, false);

    /// <summary>The position just past the end of this field.</summary>
    public CreatureRef PastEnd => new(this, 0, true);

    /// <summary>
    /// Inserting a field anywhere but the end shifts the Id of every field declared after it.
    /// </summary>
    public static readonly CreatureField Name = new("name");
    public static readonly CreatureField Abilities = new("abilities");
    public static readonly CreatureField StrengthExceptional = new("abilities.str_exc");
    public static readonly CreatureField SpellsMemorised = new("spells.memorized");
    public static readonly CreatureField SpellPrepHours = new("spells.camp_hours_code");
    public static readonly CreatureField Thac0Base = new("thac0_base");
    public static readonly CreatureField Race = new("race");
    public static readonly CreatureField Class = new("class");
    public static readonly CreatureField Age = new("age");
    public static readonly CreatureField HpMax = new("hp.max");
    public static readonly CreatureField SpellsKnown = new("spells.known");
    public static readonly CreatureField SweepLevel = new("derived.sweep_level");
    public static readonly CreatureField Size = new("size");
    public static readonly CreatureField Saves = new("saves");
    public static readonly CreatureField MovementBase = new("movement_base");
    public static readonly CreatureField LevelHighest = new("level_highest");
    public static readonly CreatureField DrainLevels = new("drain.levels");
    public static readonly CreatureField DrainHp = new("drain.hp");
    public static readonly CreatureField UndeadTurnIndex = new("monster.undead_turn_index");
    public static readonly CreatureField ThiefSkills = new("thief_skills");
    public static readonly CreatureField EffectListPointer = new("effects_pointer");
    public static readonly CreatureField Unused83 = new("reserved.0x83");
    public static readonly CreatureField Npc = new("npc");
    public static readonly CreatureField TreasureShare = new("npc.treasure_share");
    public static readonly CreatureField Reserved86 = new("reserved");
    public static readonly CreatureField Money = new("money");
    public static readonly CreatureField Levels = new("levels");
    public static readonly CreatureField Gender = new("gender");
    public static readonly CreatureField CreatureType = new("monster.creature_type");
    public static readonly CreatureField Alignment = new("alignment");
    public static readonly CreatureField BaseAttacks = new("attacks.attacks_x2");
    public static readonly CreatureField BaseDice = new("attacks.dice");
    public static readonly CreatureField BaseSides = new("attacks.sides");
    public static readonly CreatureField BaseBonus = new("attacks.bonus");
    public static readonly CreatureField AcBase = new("ac_base");
    public static readonly CreatureField StrBonusAllowed = new("attacks.str_bonus_allowed");
    public static readonly CreatureField RandomByte = new("byte_0xAB");
    public static readonly CreatureField Experience = new("xp");
    public static readonly CreatureField ItemUsability = new("item_usability_mask");
    public static readonly CreatureField HpRolled = new("hp.rolled");
    public static readonly CreatureField ClericSlots = new("spells.slots.cleric");
    public static readonly CreatureField MageSlots = new("spells.slots.magic_user");
    public static readonly CreatureField XpBase = new("monster.xp_base");
    public static readonly CreatureField XpPerRolledHp = new("monster.xp_per_rolled_hp");
    public static readonly CreatureField PortraitHead = new("portrait.head");
    public static readonly CreatureField PortraitBody = new("portrait.body");
    public static readonly CreatureField IconHead = new("icon.head");
    public static readonly CreatureField IconBody = new("icon.body");
    public static readonly CreatureField IconOrder = new("icon.order");
    public static readonly CreatureField IconSize = new("icon.size");
    public static readonly CreatureField IconColours = new("icon.colors");
    public static readonly CreatureField ItemCount = new("item_count");
    public static readonly CreatureField ItemListPointer = new("items_pointer");
    public static readonly CreatureField ReadiedPointers = new("readied_pointers");
    public static readonly CreatureField HandsUsed = new("derived.hands_used");
    public static readonly CreatureField SaveBonus = new("derived.save_bonus");
    public static readonly CreatureField Encumbrance = new("derived.encumbrance");
    public static readonly CreatureField NextPointer = new("next_pointer");
    public static readonly CreatureField CombatPointer = new("combat_pointer");
    public static readonly CreatureField Status = new("combat.status");
    public static readonly CreatureField InPlay = new("combat.in_play");
    public static readonly CreatureField Hostile = new("combat.hostile");
    public static readonly CreatureField AutoCombat = new("combat.autocombat");
    public static readonly CreatureField Thac0 = new("derived.thac0");
    public static readonly CreatureField Ac = new("derived.ac");
    public static readonly CreatureField AcRear = new("derived.ac_rear");
    public static readonly CreatureField Attacks = new("derived.attacks.attacks_x2");
    public static readonly CreatureField Dice = new("derived.attacks.dice");
    public static readonly CreatureField Sides = new("derived.attacks.sides");
    /// <summary>
    /// Derived attack values get their own keys under "derived.attacks", separate from the base
    /// fields under "attacks", and each has its own Id.
    /// </summary>
    public static readonly CreatureField DamageBonus = new("derived.attacks.bonus");

    /// <summary>Current hit points, distinct from <see cref="HpMax"/>.</summary>
    public static readonly CreatureField Hp = new("hp.current");
    /// <summary>
    /// Hp, declared just above, takes Id 70, after the seventy fields from Name to DamageBonus, so
    /// Movement gets 71.
    /// </summary>
    public static readonly CreatureField Movement = new("derived.movement");
    /// <summary>
    /// The permanent ability scores use keys under "abilities.base", separate from Abilities, so
    /// each set has its own field and Id.
    /// </summary>
    public static readonly CreatureField AbilitiesPermanent = new("abilities.base");
    public static readonly CreatureField StrengthExceptionalPermanent = new("abilities.str_exc.base");
    public static readonly CreatureField LevelAtChange = new("level_at_change");
    public static readonly CreatureField LevelsOld = new("levels_old");
    public static readonly CreatureField DruidSlots = new("spells.slots.druid");
    public static readonly CreatureField CreatureTypeFlags = new("creature_type_flags");
    public static readonly CreatureField CureDiseaseUses = new("cure_disease_uses");
    /// <summary>
    /// ScriptFlags is the last of the 80 fields declared, so its Id is 79, one less than All.Count.
    /// </summary>
    public static readonly CreatureField ScriptFlags = new("script_flags");
}
