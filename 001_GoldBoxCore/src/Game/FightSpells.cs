using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// Spell casting in a fight: the engine that turns a spell number into its
/// targets and effects, the computer-controlled casters' target picks, the
/// delayed casts, and wands and scrolls used in a fight.
/// </summary>
public sealed partial class FightSpells : IFightSpells
{
    /// <summary>The aimed square; the same pair as <see cref="Aim"/>.</summary>
    public (int X, int Y) AimedSquare { get => Aim; set => Aim = value; }

    public List<string> Diagnostics { get; } = new();
    private readonly FightState _scratch = new();
    /// <summary>
    /// With no fight bound, routines write damage flags and dice into a private scratch state
    /// instead.
    /// </summary>
    private FightState F => _fight?.State ?? _scratch;
    private bool InCombat => Effects.InCombat;
    /// <summary>
    /// The count and sides are cast to byte, so values above 255 wrap.
    /// </summary>
    private byte Dice(int n, int s) => FightRules.Dice(_random, (byte)n, (byte)s);
    /// <summary>
    /// A message is added only once, so repeated casts do not grow the list.
    /// </summary>
    private void Diag(string s) { if (!Diagnostics.Contains(s)) { Diagnostics.Add(s); } }
    public SpellGlobals Globals { get; set; } = new SpellGlobals();

    /// <summary>
    /// Binds the effect handlers' caster level and spell-lost callbacks to
    /// this engine unless they are already set.
    /// </summary>
    public FightSpells(SpellTable table, EffectHandlers effects, Func<ushort, ushort> random)
    {
        Table = table; Effects = effects; _random = random;
        // ??= keeps callbacks that were set before, so a second engine on the same handlers does
        // not take them over.
        Effects.CasterLevel ??= s => CasterLevel(s);
        // When no creature is acting, a lost spell is ignored.
        Effects.SpellLost ??= (_, spell) => { if (Current is { } cur) { RemoveSpell(cur, spell); } };
    }
    private readonly Func<ushort, ushort> _random;
    private Fight? _fight;

    public SpellTable Table { get; }
    public EffectHandlers Effects { get; }

    /// <summary>
    /// True while a wand or scroll casts: the caster level and range use a
    /// fixed level, and the spell is not taken out of the caster's memory.
    /// </summary>
    public bool UsingItem { get; set; }

    /// <summary>The square the spell is aimed at.</summary>
    public (int X, int Y) Aim { get; set; }

    public event Action<EclCharacter, int, EffectEvent>? Event;
    /// <summary>The "X casts &lt;spell&gt;" announcement.</summary>
    public Action<EclCharacter, int>? Announce { get; set; }
    /// <summary>Raised when a cast is over, whether it went off or not.</summary>
    public Action<EclCharacter>? CastDone { get; set; }
    /// <summary>An item used in a fight (a wand): the user and the item.</summary>
    public Action<EclCharacter, byte[]>? ItemUsed { get; set; }

    /// <summary>The creature currently acting.</summary>
    private EclCharacter? Current => Effects.CurrentCharacter();

    /// <summary>The creatures the spell being cast works on; a dropped target is null.</summary>
    public List<EclCharacter> Targets { get; } = new();

    /// <summary>Overrides the automatic target pick of the breath weapon.</summary>
    internal Func<Fight, EclCharacter, int, bool>? TargetPick { get; set; }

    private void Bind(Fight fight)
    {
        // The handlers are attached only when the fight changes, not on every call.
        if (!ReferenceEquals(_fight, fight)) {
            _fight = fight;
            Effects.Attach(fight);
        }
    }

    public IReadOnlyList<int> Castable(Fight fight, EclCharacter caster) => MemorisedList(caster);

    /// <summary>The spells a creature has memorised and not yet cast.</summary>
    public static List<int> MemorisedList(EclCharacter caster)
    {
        var list = new List<int>();
        for (int i = 0; i < MemorisedSlots; i++) {
            byte spell = caster[Memorised + i];
            // 0 is an empty slot and 128 or more is a copy kept after casting, so neither is
            // castable.
            if (spell > 0 && spell < 128) { list.Add(spell); }
        }
        return list;
    }

    public static void RemoveSpell(EclCharacter c, int spell) => RemoveSpell(c, spell, KeepCastSpells());

    /// <summary>Forgets the first memorised copy of a spell, or marks it cast when kept.</summary>
    public static void RemoveSpell(EclCharacter c, int spell, bool keep)
    {
        for (int i = 0; i < MemorisedSlots; i++) {
            // Only the first uncast copy matches; a kept copy has bit 128 set and no longer equals
            // the spell.
            if (c[Memorised + i] == (byte)spell) {
                c[Memorised + i] = keep ? (byte)(spell | 128) : (byte)0;
                return;
            }
        }
    }

    /// <summary>The level the current caster casts a spell at; an item casts at level 6.</summary>
    public byte CasterLevel(int spell)
    {
        var cur = Current;
        byte level;
        switch (Table[spell].CastClass) {
            // Cast class 0 reads the cleric level, 1 the mage level; class 2 is always 12, with or
            // without an item.
            case 0: level = cur is not null ? cur[ClericLevel] : (byte)0; break;
            case 1: level = cur is not null ? cur[MageLevel] : (byte)0; break;
            case 2: level = 12; break;
            default: level = 0; break;
        }
        if (UsingItem && Table[spell].CastClass != 2) { level = 6; }
        return level;
    }

    public byte Range(int spell)
    {
        var info = Table[spell];
        // Example: RangeFixed 2 and RangeVar 1 give 7 at caster level 5, and 8 from an item (1 × 6
        // + 2). The sum wraps past 255.
        byte range = UsingItem
            ? (byte)(info.RangeVar * 6 + info.RangeFixed)
            : (byte)(info.RangeFixed + info.RangeVar * CasterLevel(spell));
        // An area spell never gets range 0, and a range of 255 also becomes 1.
        if (range == 0 && info.Area != 0) { range = 1; }
        if (range == 255) { range = 1; }
        return range;
    }

    public ushort Duration(int spell)
    {
        switch (spell) {
            // Durations are rolled on every call, so each call uses up random draws.
            case 40: return (ushort)(Dice(1, 6) * 10);
            case 57:
            case 61: return Dice(5, 4);
            case 59: return (ushort)(Dice(1, 4) * 10 + 40);
            // In a fight 2d10 × 10 gives 20 to 200; outside a fight (1d10 + 10) × 10 gives 110 to
            // 200.
            case 63: return InCombat ? (ushort)(Dice(2, 10) * 10) : (ushort)((Dice(1, 10) + 10) * 10);
            case 67: return 1440;
            // Example: DurFixed 10 and DurVar 1 give 15 at level 5.
            default: return (ushort)(Table[spell].DurFixed + Table[spell].DurVar * CasterLevel(spell));
        }
    }

    public bool UsableInCombat(int spell) => Table[spell].WhenCast != 0;

    /// <summary>
    /// Integer division: a casting time below 3 casts at once, and 7 gives 2.
    /// </summary>
    public int CastingTime(int spell) => Table[spell].CastTime / 3;

    public (byte, byte, byte) AiInfo(int spell) => (Table[spell].AiPriority, Table[spell].Offensive, Table[spell].AiRadius);
}
