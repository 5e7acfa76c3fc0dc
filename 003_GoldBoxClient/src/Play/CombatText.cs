/*
 * Supplies the text of combat and effect messages, preferring lines read from the game's program
 * data and falling back to built-in tables. The constructor copies any game lines once into two
 * instance dictionaries: one keyed by CombatMsg, one by string effect key. Only the constructor
 * writes to them, so later lookups are read-only. Raw and Effect try the game line first, then the
 * built-in table, and the result goes through GameText.Cased for the chosen machine.
 * HandlerMessage and SpellMessage turn effect events into message ids, which callers can then pass
 * to the lookups.
 */
using GoldBox.Core.Game;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play;

/// <summary>The combat messages: the game's own lines where its program data has them, the built-in lines otherwise.</summary>
public sealed class CombatText
{
    /// <summary>
    /// Leaves both game-text dictionaries empty, so every lookup falls through to the built-in
    /// tables.
    /// </summary>
    public CombatText() { }

    /// <summary>
    /// Reads game replacements from the program data; a null program ends up exactly like the
    /// parameterless constructor.
    /// </summary>
    public CombatText(PorProgramData? program)
    {
        // Returning here leaves both dictionaries empty, so FromGame and EffectsFromGame report
        // zero.
        if (program is null) return;
        // Only ids that already have a built-in line in Table or StartTable are requested, so
        // program data can replace a message but cannot add one that Raw would otherwise lack.
        foreach (var id in Table.Keys.Concat(StartTable.Keys))
        {
            // The key is the prefix plus the enum's name, so CombatMsg.MenuMove is requested as
            // "CombatMsg.MenuMove".
            var line = program.Text("CombatMsg." + id);
            // A null result keeps the built-in line for that id, because Raw only finds ids that
            // were stored here.
            if (line is not null) _texts[id] = line;
        }
        // Effect keys come from EffectTexts.All rather than from EffectTable, so the game may
        // supply text for keys that have no built-in fallback.
        foreach (var key in EffectTexts.All)
        {
            // The same string is used to ask the program and, later, as the key in Effect, so both
            // must match exactly, prefix included.
            var line = program.Text(key);
            if (line is not null) _effects[key] = line;
        }
    }

    /// <summary>
    /// Number of effect keys the program data supplied text for; zero when built without a program.
    /// </summary>
    public int EffectsFromGame => _effects.Count;

    /// <summary>
    /// Casing follows the current AmigaView.On setting at the moment of the call.
    /// </summary>
    public string Effect(string key) => Effect(key, AmigaView.On);

    /// <summary>
    /// Falls back in three steps: game text, then EffectTable, then the key itself, so an unknown
    /// key is shown as-is instead of throwing; for example "EffectMsg.Asleep" with no game line
    /// gives "DOZES OFF" before casing.
    /// </summary>
    public string Effect(string key, bool amiga) =>
        GameText.Cased(_effects.TryGetValue(key, out var text) ? text
                     : EffectTable.TryGetValue(key, out var fallback) ? fallback : key, amiga);

    /// <summary>
    /// Game-supplied effect text keyed by the full string key; written only by the constructor.
    /// </summary>
    private readonly Dictionary<string, string> _effects = new();

    /// <summary>
    /// Game-supplied message text keyed by id; Raw checks it before either built-in table.
    /// </summary>
    private readonly Dictionary<CombatMsg, string> _texts = new();

    /// <summary>
    /// Count of ids the program data replaced, at most the combined size of Table and StartTable.
    /// </summary>
    public int FromGame => _texts.Count;

    /// <summary>
    /// Maps the nine handler events that have a message of the same name; any other event gives
    /// null, so callers must treat null as no message to show.
    /// </summary>
    internal static CombatMsg? HandlerMessage(EffectEvent e) => e switch
    {
        EffectEvent.HandlerStartsTraining => CombatMsg.HandlerStartsTraining,
        EffectEvent.HandlerHardier => CombatMsg.HandlerHardier,
        EffectEvent.HandlerSilenced => CombatMsg.HandlerSilenced,
        EffectEvent.HandlerGainsItem => CombatMsg.HandlerGainsItem,
        EffectEvent.HandlerLostImage => CombatMsg.HandlerLostImage,
        EffectEvent.HandlerCoughing => CombatMsg.HandlerCoughing,
        EffectEvent.HandlerAges => CombatMsg.HandlerAges,
        EffectEvent.HandlerAvoids => CombatMsg.HandlerAvoids,
        EffectEvent.HandlerWeakened => CombatMsg.HandlerWeakened,
        _ => null,
    };

    /// <summary>
    /// Maps nine spell events to a message id plus a HealBreakdown flag. The flag is true only for
    /// Unblinded, Dispelled, CurseLifted and Uncursed. SpellStrengthened reuses the handler message
    /// HandlerStronger, and any other event gives null.
    /// </summary>
    internal static (CombatMsg Id, bool HealBreakdown)? SpellMessage(EffectEvent e) => e switch
    {
        EffectEvent.SpellStrengthened => (CombatMsg.HandlerStronger, false),
        EffectEvent.SpellReduced => (CombatMsg.SpellReduced, false),
        EffectEvent.SpellCured => (CombatMsg.SpellEffectRemoved, false),
        EffectEvent.SpellCloud => (CombatMsg.SpellCloudFormed, false),
        EffectEvent.SpellUnblinded => (CombatMsg.SpellBlindnessCured, true),
        EffectEvent.SpellDispelled => (CombatMsg.SpellMagicDispelled, true),
        EffectEvent.SpellCurseLifted => (CombatMsg.SpellCurseLifted, true),
        EffectEvent.SpellUncursed => (CombatMsg.SpellItemUncursed, true),
        EffectEvent.SpellRestoredLevel => (CombatMsg.SpellLevelRestored, false),
        _ => null,
    };

    /// <summary>
    /// Shorthand for Show using the current AmigaView.On setting; Words goes through this, so its
    /// output is cased too.
    /// </summary>
    public string this[CombatMsg id] => Show(id, AmigaView.On);

    /// <summary>The line, cased as the chosen machine prints it.</summary>
    public string Show(CombatMsg id, bool amiga) => GameText.Cased(Raw(id), amiga);

    /// <summary>
    /// Checks game text, then Table, then StartTable. The last step uses the dictionary indexer, so
    /// an id found in none of the three throws KeyNotFoundException instead of returning a fallback
    /// as Effect does.
    /// </summary>
    public string Raw(CombatMsg id) =>
        _texts.TryGetValue(id, out var line) ? line
      : Table.TryGetValue(id, out var shown) ? shown
      : StartTable[id];

    /// <summary>
    /// Splits the cased line on spaces with RemoveEmptyEntries, so runs of spaces and the leading
    /// or trailing spaces many lines carry never produce empty words.
    /// </summary>
    public IReadOnlyList<string> Words(CombatMsg id) =>
        this[id].Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Built-in text for each combat message. Spaces at either end belong to the text and Raw
    /// returns them unchanged; only Words drops them. Several ids share one text, for example
    /// Point, Points and PointsOfDamage are all " HP ".
    /// </summary>
    private static readonly Dictionary<CombatMsg, string> Table = new()
    {
        [CombatMsg.MenuMove] = "MOVE ",
        [CombatMsg.MenuViewAim] = "VIEW AIM ",
        [CombatMsg.MenuUse] = "USE ",
        [CombatMsg.MenuCast] = "CAST ",
        [CombatMsg.MenuTurn] = "TURN ",
        [CombatMsg.MenuQuickDone] = "QUICK DONE",

        [CombatMsg.MagicOn] = "AUTO MAGIC ON",
        [CombatMsg.MagicOff] = "AUTO MAGIC OFF",

        [CombatMsg.DoesNotWork] = "NOT ALLOWED",

        [CombatMsg.GodsIntervene] = "ALT-X: HOSTILES REMOVED",
        [CombatMsg.TeammateDying] = "A PARTY MEMBER IS DYING",
        [CombatMsg.ContinueBattle] = "FIGHT ON:",
        [CombatMsg.Guarding] = "ON GUARD",
        [CombatMsg.MoveLeft] = "MOVE, MOVES LEFT: ",
        [CombatMsg.Flee] = "RUN AWAY:",
        [CombatMsg.Blocked] = "CAN'T GO THERE",
        [CombatMsg.NotWithThatWeapon] = "NOT WITH THIS WEAPON",
        [CombatMsg.DoneGuard] = "GUARD ",
        [CombatMsg.DoneDelayQuit] = "DELAY QUIT ",
        [CombatMsg.DoneBandage] = "BANDAGE ",
        [CombatMsg.DoneSpeedExit] = "SPEED EXIT",
        [CombatMsg.IsBandaged] = "IS BANDAGED",

        [CombatMsg.GameSpeed] = "SPEED (",
        [CombatMsg.Slower] = "SLOWER ",
        [CombatMsg.Faster] = "FASTER ",
        [CombatMsg.SpeedExit] = "EXIT",

        [CombatMsg.Backstabs] = "-BACKSTAB-",
        [CombatMsg.SlaysHelpless] = "KILLS THE HELPLESS",

        [CombatMsg.Attacks] = "ATTACKS",
        [CombatMsg.FromBehind] = "(BEHIND) ",

        [CombatMsg.HittingFor] = "HITS FOR ",
        [CombatMsg.Point] = " HP ",
        [CombatMsg.Points] = " HP ",
        [CombatMsg.OfDamage] = "DAMAGE",
        [CombatMsg.AndMisses] = "MISSES",
        [CombatMsg.LostSpell] = "SPELL LOST",
        [CombatMsg.GoesDown] = "FALLS",
        [CombatMsg.AndIsDying] = "IS DYING",
        [CombatMsg.IsKilled] = "IS DEAD",
        [CombatMsg.GotAway] = "ESCAPED",
        [CombatMsg.EscapeBlocked] = "CAN'T ESCAPE",

        [CombatMsg.Sweeps] = "SWEEPS",
        [CombatMsg.TurnsUndead] = "TURNS UNDEAD",
        [CombatMsg.IsTurned] = "IS TURNED",
        [CombatMsg.IsDestroyed] = "IS DESTROYED",
        [CombatMsg.NothingHappens] = "NO EFFECT",
        [CombatMsg.CampOnlySpell] = "NOT IN A FIGHT",
        [CombatMsg.BeginsCasting] = "STARTS A SPELL",
        [CombatMsg.AttackAlly] = "HIT A FRIEND: ",
        [CombatMsg.Range] = "DISTANCE ",
        [CombatMsg.Target] = "TARGET ",
        [CombatMsg.AimNextPrevManual] = "NEXT PREV MANUAL ",
        [CombatMsg.AimCenterExit] = "CENTER EXIT",
        [CombatMsg.AimPrompt] = "AIMING:",
        [CombatMsg.UseCursorKeys] = "(MOVE THE CURSOR) ",
        [CombatMsg.Casts] = "CASTS",
        [CombatMsg.CastsASpell] = "CASTS A SPELL",
        [CombatMsg.SpellLabel] = "SPELL:",
        [CombatMsg.YesNo] = "YES NO",
        [CombatMsg.AlreadyTargeted] = "PICKED ALREADY",
        [CombatMsg.AbortSpell] = "GIVE UP THE SPELL? ",
        [CombatMsg.SpellAborted] = "SPELL GIVEN UP",

        [CombatMsg.ViewItems] = "ITEMS ",
        [CombatMsg.ViewSpells] = "SPELLS ",
        [CombatMsg.ViewTrade] = "TRADE ",
        [CombatMsg.ViewDrop] = "DROP ",
        [CombatMsg.ViewExit] = "EXIT",
        [CombatMsg.ViewPrompt] = "VIEW:",

        [CombatMsg.ItemsReady] = "READY",
        [CombatMsg.ItemsUse] = " USE",
        [CombatMsg.ItemsTrade] = " TRADE",
        [CombatMsg.ItemsDrop] = " DROP",
        [CombatMsg.ItemsHalve] = " HALVE",
        [CombatMsg.ItemsJoin] = " JOIN",
        [CombatMsg.ItemsSell] = " SELL",
        [CombatMsg.ItemsId] = " ID",
        [CombatMsg.ItemsTitle] = "ITEMS",
        [CombatMsg.ItemsHeading] = "READY ITEM",
        [CombatMsg.MustBeReadied] = "READY IT FIRST",
        [CombatMsg.Your] = "THE ",
        [CombatMsg.GoneForever] = "WILL BE LOST",
        [CombatMsg.DropIt] = "DROP: ",
        [CombatMsg.MustBeUnreadied] = "UNREADY IT FIRST",
        [CombatMsg.ScribeWarning] = " WANTED TO COPY THIS SCROLL",
        [CombatMsg.OkayToLose] = "LOSE IT? ",
        [CombatMsg.Cursed] = "CURSED",
        [CombatMsg.WrongClass] = "NOT FOR THIS CLASS",
        [CombatMsg.AlreadyUsing] = "IN USE: ",
        [CombatMsg.HandsFull] = "NO FREE HAND",
        [CombatMsg.CannotHalve] = "CAN'T SPLIT",
        [CombatMsg.UsesAnItem] = "USES AN ITEM",
        [CombatMsg.ItemLabel] = "ITEM:",
        [CombatMsg.SelectCoin] = "WHICH COINS",
        [CombatMsg.HowMuch] = "HOW MANY ",
        [CombatMsg.WillYouDrop] = "TO DROP? ",

        [CombatMsg.FleesInPanic] = "RUNS IN FEAR",
        [CombatMsg.AiMagicOn] = "MAGIC ON",
        [CombatMsg.AiMagicOff] = "MAGIC OFF",
        [CombatMsg.ForcedToFlee] = "MUST RUN",
        [CombatMsg.Surrenders] = "GIVES UP",
        [CombatMsg.CruelBlow] = "FINISHED OFF",
        [CombatMsg.AiMoveLeft] = "MOVE, MOVES LEFT: ",

        [CombatMsg.Takes] = "SUFFERS ",
        [CombatMsg.PointsOfDamage] = " HP ",
        [CombatMsg.TakesOnePoint] = "SUFFERS 1 HP ",
        [CombatMsg.FromFire] = "BY FIRE",
        [CombatMsg.FromCold] = "BY FROST",
        [CombatMsg.FromElectricity] = "BY LIGHTNING",
        [CombatMsg.FromAcid] = "BY ACID",
        [CombatMsg.FromMagic] = "BY MAGIC",
        [CombatMsg.SpellLostSpell] = "SPELL LOST",
        [CombatMsg.SpellGoesDown] = "FALLS",
        [CombatMsg.SpellAndIsDying] = ", DYING",
        [CombatMsg.SpellIsKilled] = "IS DEAD",
        [CombatMsg.Unaffected] = "NO EFFECT",

        [CombatMsg.HandlerGazes] = "STARES",
        [CombatMsg.HandlerGazeReflected] = "TURNS THE STARE BACK",
        [CombatMsg.HandlerStoned] = "BECOMES STONE",
        [CombatMsg.HandlerCharmGazes] = "STARES",
        [CombatMsg.HandlerBreathes] = "EXHALES LIGHTNING",
        [CombatMsg.HandlerSpitsAcid] = "SPRAYS ACID",
        [CombatMsg.BattleBegins] = "TO ARMS!",

        [CombatMsg.StatusPoisonDeath] = "SUCCUMBS TO POISON",
        [CombatMsg.StatusCollapses] = "FALLS APART",
        [CombatMsg.StatusRotsAway] = "CRUMBLES TO DUST",
        [CombatMsg.StatusPoisonKilled] = "IS DEAD",
        [CombatMsg.StatusDeadForever] = "IS GONE FOR GOOD",
        [CombatMsg.StatusDrainKilled] = "IS DEAD",
        [CombatMsg.StatusFallsDead] = "DROPS DEAD",
        [CombatMsg.Poisoned] = "IS ENVENOMED",
        [CombatMsg.Rots] = "DECAYS",
        [CombatMsg.Drained] = "LOSES ",
        [CombatMsg.DrainedOneLevel] = "ONE LEVEL",
        [CombatMsg.DrainedLevels] = " LVLS",
        [CombatMsg.StatusRevivedEnemy] = "RISES AND SMIRKS",
        [CombatMsg.StatusRevived] = "STANDS AGAIN",
        [CombatMsg.StatusEscapes] = "BECOMES MIST AND FLEES",
        [CombatMsg.FullyHealed] = "IS WHOLE AGAIN",
        [CombatMsg.PartiallyHealed] = "FEELS BETTER",

        [CombatMsg.HandlerDiseased] = "IS SICKENED",
        [CombatMsg.HandlerRakes] = "CLAWS AGAIN",
        [CombatMsg.HandlerHeldFast] = "IS GRIPPED",
        [CombatMsg.HandlerSucksBlood] = "DRINKS BLOOD",
        [CombatMsg.HandlerStronger] = "GAINS MIGHT",
        [CombatMsg.HandlerAirClears] = "THE CLOUD THINS",
        [CombatMsg.HandlerNeedsGiantStrength] = "NEEDS A GIANT'S MIGHT",
        [CombatMsg.HandlerStartsTraining] = "BEGINS TO PRACTISE",
        [CombatMsg.HandlerHardier] = "GROWS TOUGHER",
        [CombatMsg.HandlerSilenced] = "CANNOT SPEAK",
        [CombatMsg.HandlerGainsItem] = "RECEIVES AN ITEM",
        [CombatMsg.HandlerLostImage] = "ONE DOUBLE FADES",
        [CombatMsg.HandlerCoughing] = "CHOKES",
        [CombatMsg.HandlerAges] = "GROWS OLDER",
        [CombatMsg.HandlerAvoids] = "DODGES THE MISSILE",
        [CombatMsg.HandlerWeakened] = "LOSES STRENGTH",
        [CombatMsg.HandlerParalyzed] = "CANNOT MOVE",

        [CombatMsg.SpellReduced] = "RETURNS TO NORMAL SIZE",
        [CombatMsg.SpellEffectRemoved] = "LOSES AN EFFECT",
        [CombatMsg.SpellCloudFormed] = "CONJURES NOXIOUS FOG",
        [CombatMsg.SpellBlindnessCured] = "REGAINS SIGHT",
        [CombatMsg.SpellMagicDispelled] = "LOSES AN ENCHANTMENT",
        [CombatMsg.SpellCurseLifted] = "IS FREED FROM THE CURSE",
        [CombatMsg.SpellItemUncursed] = "CARRIES ONE FEWER CURSED ITEM",
        [CombatMsg.SpellLevelRestored] = "REGAINS A LEVEL",
    };

    /// <summary>
    /// Panel labels kept apart from Table but treated the same way: Raw reaches them last, and the
    /// constructor also offers them to the program data for replacement.
    /// </summary>
    private static readonly Dictionary<CombatMsg, string> StartTable = new()
    {
        [CombatMsg.PanelHitpoints] = "HP",
        [CombatMsg.PanelAc] = "AC",
        [CombatMsg.PanelHelpless] = "(HELPLESS)",
    };

    /// <summary>
    /// Built-in effect text keyed by the full string key that Effect receives. Several keys share a
    /// line; Held, Paralyzed and AuraParalysis all give "CANNOT MOVE".
    /// </summary>
    private static readonly Dictionary<string, string> EffectTable = new()
    {
        ["EffectMsg.Blessed"] = "GAINS A BLESSING",
        ["EffectMsg.Cursed"] = "GETS A CURSE",
        ["EffectMsg.Affected"] = "FEELS THE SPELL",
        ["EffectMsg.Protected"] = "GAINS PROTECTION",
        ["EffectMsg.ColdResistant"] = "RESISTS COLD",
        ["EffectMsg.Charmed"] = "FALLS UNDER A CHARM",
        ["EffectMsg.Friendly"] = "TURNS FRIENDLY",
        ["EffectMsg.Shielded"] = "GAINS A SHIELD",
        ["EffectMsg.Asleep"] = "DOZES OFF",
        ["EffectMsg.Held"] = "CANNOT MOVE",
        ["EffectMsg.FireResistant"] = "RESISTS FIRE",
        ["EffectMsg.Silenced"] = "GOES SILENT",
        ["EffectMsg.SlowPoison"] = "FEELS THE SPELL",
        ["EffectMsg.SnakeCharm"] = "FALLS UNDER A CHARM",
        ["EffectMsg.Invisible"] = "VANISHES",
        ["EffectMsg.Knock"] = "HEARS A KNOCK",
        ["EffectMsg.Duplicated"] = "GAINS IMAGES",
        ["EffectMsg.Weakened"] = "LOSES STRENGTH",
        ["EffectMsg.Animated"] = "RISES AGAIN",
        ["EffectMsg.Blind"] = "LOSES SIGHT",
        ["EffectMsg.Diseased"] = "FALLS ILL",
        ["EffectMsg.Praying"] = "PRAYS",
        ["EffectMsg.BestowCurse"] = "GETS A CURSE",
        ["EffectMsg.Blinking"] = "FLICKERS",
        ["EffectMsg.Hasted"] = "SPEEDS UP",
        ["EffectMsg.Slowed"] = "SLOWS DOWN",
        ["EffectMsg.Speedy"] = "SPEEDS UP",
        ["EffectMsg.Paralyzed"] = "CANNOT MOVE",
        ["EffectMsg.InvisibleItem"] = "VANISHES",
        ["EffectMsg.Reading"] = "CAN READ IT",
        ["EffectMsg.FearParalysis"] = "FREEZES IN FEAR",
        ["EffectMsg.FearWeakened"] = "SHAKES IN FEAR",
        ["EffectMsg.AuraParalysis"] = "CANNOT MOVE",
        ["EffectMsg.CharmGaze"] = "FALLS UNDER A CHARM",
        ["EffectMsg.Coughs"] = "COUGHS",
        ["EffectMsg.Nausea"] = "RETCHES",
    };
}
