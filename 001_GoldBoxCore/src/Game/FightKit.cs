using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>Everything a fight needs, assembled once: the tables live for the whole
/// game, the encounter is rebuilt per fight from the thfight block.</summary>
public sealed class FightKit
{
    public required CombatTables Tables { get; init; }
    public required SpellTable Spells { get; init; }
    public required BaseItemTable Items { get; init; }
    public required IReadOnlyList<byte> AiSteps { get; init; }
    public EffectNameTables? Names { get; init; }
    public int[]? Experience { get; init; }
    public TurnUndeadTable? TurnUndead { get; init; }
    /// <summary>levtable + hptable + classtable + levchart (world statistics, ch30):
    /// wires RaceLevelLimit and both the caster-level seed and the LevelStats re-pick,
    /// as the camp kit wires Processing.LevelTables.</summary>
    public LevelStatsTables? LevelTables { get; init; }
    /// <summary>Ch28: Alt-K, the deterministic monster pick (or any other seam reset).
    /// AI and Spells each take their own call, so a fight with both must do both behind
    /// one seam. Null in combatdemo, whose frames are the seed's.</summary>
    public Func<byte>? AiKey { get; set; }

    /// <summary>Ch28's enable_move_back_or_flee flag (gamedate+0x9d7e).
    /// Null disables the cheat.</summary>
    public Func<bool>? AltXEnabled { get; set; }

    /// <summary>Ch30 level-up routing, shared by both fight setups: the amiga's
    /// adjust_levels refusal and the record the thfight phase reads. Null tables leave the
    /// effects' stops-above-limit hooks on their own None.</summary>
    public static void WireLevels(EffectHandlers effects, LevelStatsTables? tables)
    {
        // The race limit hook is always wired. The level re-pick is wired only when tables are
        // given.
        effects.RaceLevelLimit = LevelStats.RaceLimitStops;
        if (tables != null) effects.LevelStats = c => LevelStats.Apply(c, tables);
    }

    /// <summary>Ch29, mem_temp.bin by mem_temp.bin: everything one fight setup shares,
    /// so the map and the AI keep well under the 60,000-byte segment the original was
    /// fighting (mem_temp.mem(60000)). The arrays create frees, and the thfight/corpse
    /// context outlives the fight so the party aftermath can read it.</summary>
    /// <param name="area">Ch31, what the original's terrain decides with (screens.c:803).</param>
    public Fight Create(EclMemory memory, EncounterState encounter, Func<ushort, ushort> random,
        FightStartArea area, IFightMenuChooser? chooser = null,
        IFightItemScreens? screens = null, CampState? time = null,
        bool deferStartEffects = false)
    {
        var map = new CombatMap(Tables);
        var effects = new EffectHandlers(random, Names) { ExperienceTable = Experience };
        WireLevels(effects, LevelTables);
        AiKey?.Invoke();    // goldbox-sword.c's reset_2_digit_key, per fight as in play
        // The Alt-X flag is read once per fight. The AI and the menu controller both see that same
        // value for the whole fight.
        bool altX = AltXEnabled?.Invoke() ?? false;
        // Ch30: ready bubbles a sword's read item through its handler (head to read_it),
        // the others calling it with the not-a-touch flag as the air shim does. The
        // chooser doubles as screens (alternatives.h: both members).
        var ai = new MonsterAi(AiSteps, menu: null, TurnUndead)
        {
            ReadKey = AiKey,
            AltX = () => altX,
            ItemHandler = (c, item, removed) => effects.CallHandler(item[62], c, item, removed),
        };
        // Screens are built only if none were passed and the chooser also implements
        // IItemScreenChooser. The item's byte 62 selects the handler to call.
        screens ??= chooser as IItemScreenChooser is { } colour
            ? new FightItemScreens(colour,
                (c, item, removed) => effects.CallHandler(item[62], c, item, removed))
            : null;
        // Without a chooser, every creature acts through the AI.
        IFightController ctl = chooser != null
            ? new MenuController(chooser, ai, screens, TurnUndead) { CheatEnabled = altX }
            : new AllQuickController(ai);
        // The refresh seams are wired once, to the fight that will exist
        // from here on; FightSpells keeps them across its own clones (Fight phases).
        var fight = new Fight(memory, encounter, Items, random, ctl, map, effects)
        {
            Moves = new FightMoves(map),
        };
        // The seams are set after the fight exists and before Attach, so the effects never see a
        // fight without them.
        effects.LeaveMap = c => map.Remove(c, shown: true);
        fight.Recalculate = c => StatRecalc.Recalculate(c, Items);
        // The fight and the effects share the same recalculation delegate.
        effects.Recalculate = fight.Recalculate;
        fight.Spells = new FightSpells(Spells, effects, random) { Globals = memory.SpellGlobals };
        effects.Attach(fight);
        // With no time given, a fresh CampState is used, so minutes passed in the fight do not
        // reach any caller's state.
        WireClock(fight, effects, time ?? new CampState());
        // Ch31: screens 4-27 are fragment bytes, written and restored around the start.
        FightPlacement.Start(fight, map, area, deferStartEffects);
        return fight;
    }

    /// <summary>Fight minutes into the shared time, one at a time, with the spell
    /// effects' minute procedures at each (fightwin.c / gamedatasrc/effects.c). The claim
    /// is the add-on's: where the effects live is the caller's seam, and no camp wires
    /// one.</summary>
    public static void WireClock(Fight fight, EffectHandlers effects, CampState time) =>
        fight.MinutePassed = () => CampTime.AdvanceOutsideCamp(fight.Memory, time, 1,
            1, (c, e) => effects.RemoveEffect(c, e[0], e));

    /// <summary>Every creature takes its turn automatically (quick combat).</summary>
    public sealed class AllQuickController(MonsterAi ai) : IFightController
    {
        public MonsterAi Ai { get; } = ai;
        /// <summary>
        /// The auto flag is ignored. Every turn goes to the AI.
        /// </summary>
        public void Act(Fight fight, EclCharacter creature, bool auto) =>
            Ai.Turn(fight, creature);
    }
}
