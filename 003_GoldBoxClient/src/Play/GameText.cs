/*
 * Supplies every message the client prints, keyed by Msg. Built-in defaults come from Table, and
 * the program data can override any of them by message name and fill in labels for the effects
 * that CampSpells lists. Both stores are filled only in the constructor; after that every lookup
 * reads them as they are. Raw and Original return the file text else the default, and the indexer
 * adds the Amiga strings or upper-casing on top. AmigaView.On is read on each lookup, so switching
 * the look changes the casing of later lookups without rebuilding this object.
 */
namespace GoldBox.Client.Play;

using System.Collections.Generic;
using System.Globalization;
using GoldBox.Data.Por;
using GoldBox.Core.Explore;
using System.Linq;
using GoldBox.Core.Game;

// The client's own messages; the game's text files may replace any of them.
public sealed class GameText
{
    /// <summary>
    /// Runs parallel to CampSpells.LabelledEffects: slot i holds the label for the effect id at
    /// position i of that list. A slot stays null when the files have no label for it, and every
    /// slot is null when no program data was given.
    /// </summary>
    private readonly string?[] _effectLabels =
        new string?[CampSpells.LabelledEffects.Length];

    /// <summary>
    /// Holds only the messages the game files actually supply. A missing key means the lookup falls
    /// back to the built-in Table entry.
    /// </summary>
    private readonly Dictionary<Msg, string> _texts = new();

    /// <summary>
    /// With no program data, nothing is overridden: every message comes from Table and every effect
    /// label is null.
    /// </summary>
    public GameText() { }

    // Picks up every message and effect label the program data carries.
    public GameText(PorProgramData? program)
    {
        // A null program leaves both stores empty, so this behaves the same as the parameterless
        // constructor.
        if (program == null) return;
        // Only messages that have a built-in default are looked up, so the files cannot add a
        // message that Table lacks. The key is "Msg." plus the enum member's name, for example
        // "Msg.CoinGold".
        foreach (var id in Table.Keys)
        {
            var text = program.Text("Msg." + id);
            // A null result keeps the default. An empty string from the files is stored and does
            // replace it.
            if (text != null) _texts[id] = text;
        }
        // Every slot is assigned, and null is stored where the files carry no label for that
        // index.
        for (int i = 0; i < _effectLabels.Length; i++)
            _effectLabels[i] = program.Text("EffectLabel." + i);
    }

    /// <summary>
    /// The number of messages the game files overrode; 0 without program data.
    /// </summary>
    public int FromGame => _texts.Count;

    // The message as upper-case words, split at spaces, with the ~ marks
    // taken out.
    public IReadOnlyList<string> Words(Msg id)
    {
        // A fresh list is built on each call, so callers can keep or change it without touching
        // this object.
        var words = new List<string>();
        // Empty entries are dropped before the ~ marks are removed. For example, "~FIGHT ~WAIT
        // ~RUN ~TALK" gives FIGHT, WAIT, RUN, TALK, but a word made of a lone ~ would still leave
        // an empty string. An empty message gives an empty list. Upper-casing is applied here
        // because file text may not be upper case.
        words.AddRange(Raw(id).ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Replace("~", "")));
        // The list is always upper case, whatever look is in use, unlike the indexer.
        return words;
    }

    // The game files' text for a message, or null when they carry none.
    public string? FromFiles(Msg id) => _texts.TryGetValue(id, out var t) ? t : null;

    // The game files' text, else the built-in one.
    public string Original(Msg id) =>
        _texts.TryGetValue(id, out var t) ? t : Table[id];

    // An effect's label, cased for the look in use. Null for ones without
    // a label, or missing from the shipped text files.
    public string? EffectLabel(byte id)
    {
        // IndexOf gives -1 for an id that has no label position, which is checked before the array
        // is read.
        int i = Array.IndexOf(CampSpells.LabelledEffects, id);
        // Casing follows the look at the time of the call: upper case normally, and the file's own
        // case under the Amiga look.
        return i >= 0 && _effectLabels[i] is { } t ? Cased(t, AmigaView.On) : null;
    }

    // The message as shown: the Amiga strings when that look is on and has
    // one, else the text cased by Cased.
    public string this[Msg id] =>
        AmigaView.On && AmigaView.Strings.TryGetValue("Msg." + id, out var t)
            ? t : Cased(Raw(id), AmigaView.On);

    // Upper-cases the text unless the Amiga look is on, which keeps its
    // own case.
    public static string Cased(string text, bool amiga) =>
        amiga ? text : text.ToUpperInvariant();

    // The game files' text, else the built-in one, uncased.
    public string Raw(Msg id) =>
        _texts.TryGetValue(id, out var t) ? t : Table[id];

    // Joins two parts with one space, unless either side already has it
    // or the first is empty.
    public static string Cat(string a, object b)
    {
        // b is formatted with the invariant culture, so numbers read the same on every machine. A
        // null result becomes empty.
        string b0 = Convert.ToString(b, CultureInfo.InvariantCulture) ?? "";
        // Examples: Cat("TAKES", 5) gives "TAKES 5"; Cat("PAY:", " 10") gives "PAY: 10" with no
        // extra space; Cat("", "X") gives "X". An empty b after a non-empty a that lacks a
        // trailing space still adds one, so Cat("A", "") gives "A ".
        return a.EndsWith(' ') || b0.StartsWith(' ') || a.Length == 0 ? a + b0 : a + " " + b0;
    }

    /// <summary>
    /// Under the Amiga look this reads Raw, which skips both the Amiga string table and
    /// upper-casing. Otherwise it goes through the indexer and comes out upper case. Trim strips
    /// any padding, so kind 3 gives "GP".
    /// </summary>
    public string Coin(int kind) =>
        AmigaView.On ? Raw(CoinMsg(kind)).Trim() : this[CoinMsg(kind)].Trim();

    // Coin kinds in the order the money rows read: copper to platinum,
    // then gems; anything else is jewels.
    private static Msg CoinMsg(int kind) => kind switch
    {
        0 => Msg.CoinCopper,
        1 => Msg.CoinSilver,
        2 => Msg.CoinElectrum,
        3 => Msg.CoinGold,
        4 => Msg.CoinPlatinum,
        5 => Msg.CoinGems,
        _ => Msg.CoinJewelry,
    };

    /// <summary>
    /// These are the built-in defaults. Raw, Original and the indexer index this table directly, so
    /// a Msg with no entry here and no file text throws KeyNotFoundException. Leading and trailing
    /// spaces in many entries are meant for joining with other parts, and Cat relies on them to
    /// avoid doubling a space. Entries written in lower case appear that way only under the Amiga
    /// look, because the indexer upper-cases them otherwise.
    /// </summary>
    private static readonly Dictionary<Msg, string> Table = new()
    {
        [Msg.CureAnyway] = "CAST THE CURE ANYWAY:",
        [Msg.WillOnlyCost] = " COSTS",
        [Msg.GoldPieces] = " GOLD.",
        [Msg.PayForCure] = "PAY:",
        [Msg.TempleNoMoney] = "NOT ENOUGH MONEY.",
        [Msg.IsCured] = " IS HEALED.",
        [Msg.HowCanWeHelp] = ", WHAT SHALL WE DO?",
        [Msg.NotBlind] = "IS NOT BLIND.",
        [Msg.NotDiseased] = "IS NOT SICK.",
        [Msg.NotDead] = "IS NOT DEAD.",
        [Msg.NotPoisoned] = "IS NOT POISONED.",
        [Msg.NotCursed] = "IS NOT CURSED.",
        [Msg.NotStoned] = "IS NOT STONE.",
        [Msg.TempleMoneyLeft] = "THERE IS MONEY LEFT IN THE POOL.",
        [Msg.TempleGoBack] = "GO BACK FOR IT?",
        [Msg.LostDuel] = "THE DUEL IS LOST.",
        [Msg.RiverBlocks] = "THE RIVER BLOCKS THE WAY.",
        [Msg.NoAreaMapHere] = "NO AREA MAP HERE.",
        [Msg.HmenuButton] = "",
        [Msg.HmenuEnter] = "",
        [Msg.EncounterMenuParley] = "~FIGHT ~WAIT ~RUN ~TALK",
        [Msg.EncounterMenuAdvance] = "~FIGHT ~WAIT ~RUN ~APPROACH",
        [Msg.BothSidesWait] = "NOBODY MOVES.",
        [Msg.MonstersFlee] = "THE ENEMY RUNS.",
        [Msg.ParleyAttitudes] = "~PROUD ~CUNNING ~KIND ~HUMBLE ~RUDE",
        [Msg.WonDuel] = "THE DUEL IS WON.",
        [Msg.PartyWon] = "VICTORY.",
        [Msg.PartyFled] = "THE PARTY RAN.",
        [Msg.FoundTreasure] = "THERE IS TREASURE.",
        [Msg.DuelistReceives] = "THE DUELIST GETS",
        [Msg.EachReceives] = "EACH ONE GETS",
        [Msg.ExperiencePoints] = "XP.",
        [Msg.PressEnter] = "press enter",
        [Msg.LootTitle] = "TREASURE",
        [Msg.ItemsHeader] = "ITEMS:",
        [Msg.TakePrompt] = "TAKE:",
        [Msg.TreasureLeft] = "TREASURE REMAINS.",
        [Msg.ClaimTreasure] = "GO BACK FOR IT?",
        [Msg.TakesShare] = " TAKES A SHARE.",
        [Msg.MonstersRejoice] = "THE PARTY IS LOST.",
        [Msg.ShareContinue] = "press enter",
        [Msg.EndTitle] = "THE END",
        [Msg.PressAnyKey] = "PRESS A KEY",
        [Msg.PartyKilled] = "NOBODY IN THE PARTY LIVES.",
        [Msg.DamageContinue] = "press enter",
        [Msg.DamageDies] = " IS SLAIN. ",
        [Msg.DamageHitFor] = " TAKES ",
        [Msg.DamagePoints] = " DAMAGE.",
        [Msg.DamageHitContinue] = "press enter",
        [Msg.ShopTitle] = "STORE",
        [Msg.ShopOverloaded] = "TOO HEAVY",
        [Msg.ShopNoMoney] = "NOT ENOUGH MONEY.",
        [Msg.ShopMoneyLeft] = "THERE IS MONEY LEFT IN THE POOL.",
        [Msg.ShopGoBack] = "GO BACK FOR IT?",
        [Msg.MakesCamp] = "CAMPING...",
        [Msg.CampPrompt] = "CAMP: ",
        [Msg.QuitToDos] = "Quit the game ",
        [Msg.NoMagicHere] = "no magic works here",
        [Msg.NoCondition] = "is unable to ",
        [Msg.CondCast] = "cast",
        [Msg.CondMemorise] = "learn spells",
        [Msg.CondScribe] = "copy scrolls",
        [Msg.NoSpellsMemorised] = "has no spells ready",
        [Msg.CanMemorise] = "free spell slots:",
        [Msg.ClericSpells] = "            Cleric:",
        [Msg.MageSpells] = "              Mage:",
        [Msg.MemoriseThese] = "Keep These? ",
        [Msg.CannotMemorise] = "has no spell slots",
        [Msg.MemoriseTheseAgain] = "Keep These? ",
        [Msg.ScribeThese] = "Keep These? ",
        [Msg.NoCopyableScrolls] = "has no scrolls to copy",
        [Msg.AlreadyKnow] = "Already in the book",
        [Msg.AlreadyScribing] = "Already being copied",
        [Msg.CannotScribe] = "Cannot copy it.",
        [Msg.ScribeTheseAgain] = "Keep These? ",
        [Msg.Funky] = "Effect ",
        [Msg.NoSpellEffects] = " (none)",
        [Msg.DisplayTitle] = "Effects",
        [Msg.PartyOrder] = "Order: ",
        [Msg.HasBeenSelected] = "is picked",
        [Msg.QuitToDosDrop] = "Quit the game: ",
        [Msg.WillBeGone] = "will leave",
        [Msg.DropFromParty] = "Remove? ",
        [Msg.BidsFarewell] = "leaves the party",
        [Msg.DumpedInDitch] = "is left behind",
        [Msg.SighOfRelief] = "Stays",
        [Msg.GameSpeedIs] = "Speed ",
        [Msg.SpeedRange] = " (0 fast, 9 slow)",
        [Msg.Faster] = " Fast",
        [Msg.Slower] = " Slow",
        [Msg.SpeedExit] = " Exit",
        [Msg.GameSpeedPrompt] = "Speed:",
        [Msg.AlterPrompt] = "Alter: ",
        [Msg.MonstersOn] = "Mon pics on  ",
        [Msg.MonstersOff] = "Mon pics off  ",
        [Msg.PortraitsOn] = "Port on  ",
        [Msg.PortraitsOff] = "Port off  ",
        [Msg.PicsExit] = "Exit",
        [Msg.RestTime] = "Resting:",
        [Msg.RestMenu] = "Rest daYs Hrs Mins Inc Dec Exit",
        [Msg.PartyHealed] = "Everyone heals",
        [Msg.HasMemorised] = "learned",
        [Msg.HasScribed] = "copied",
        [Msg.StopResting] = "Stop? ",
        [Msg.Interrupted] = "The rest is cut short!",
        [Msg.SaveWhich] = "Save slot: ",
        [Msg.SaveSlots] = "A B C D E F G H I J",
        [Msg.Saving] = "Saving",
        [Msg.SpellsWord] = "Spells ",
        [Msg.InMemory] = "ready",
        [Msg.InSpellBook] = "in the book",
        [Msg.OnScroll] = "on scroll",
        [Msg.OnScrolls] = "on scrolls",
        [Msg.ToBeMemorised] = "to learn",
        [Msg.ToBeScribed] = "to copy",
        [Msg.ChooseSpell] = "Spell: ",
        [Msg.CastAction] = "Cast",
        [Msg.MemoriseAction] = "Learn",
        [Msg.ScribeAction] = "Copy",
        [Msg.CastOnWhom] = "Target",
        [Msg.CombatOnly] = "works only in a fight",
        [Msg.LoseIt] = "Forget it? ",
        [Msg.ThatItem] = "This item",
        [Msg.CombatOnlyItem] = "works only in a fight",
        [Msg.UseIt] = "Spend it? ",
        [Msg.Casts] = "casts",
        [Msg.Age] = "AGE",
        [Msg.Str] = "STR",
        [Msg.Int] = "INT",
        [Msg.Wis] = "WIS",
        [Msg.Dex] = "DEX",
        [Msg.Con] = "CON",
        [Msg.Cha] = "CHA",
        [Msg.Level] = "LVL",
        [Msg.Exp] = "XP",
        [Msg.Status] = "STATE",
        [Msg.Encumbrance] = "LOAD",
        [Msg.Movement] = "MOVE",
        [Msg.ViewPrompt] = "VIEW:",
        [Msg.NpcTag] = "(NPC)",
        [Msg.WeaponLabel] = "WEAPON",
        [Msg.ArmorLabel] = "ARMOUR",
        [Msg.AcLabel] = "AC    ",
        [Msg.HpLabel] = "HP    ",
        [Msg.Thac0Label] = "THAC0   ",
        [Msg.DamageLabel] = "DMG           ",
        [Msg.MustBeUnreadied] = "UNREADY IT FIRST.",
        [Msg.ScribeWarning] = " MEANT TO SCRIBE FROM IT.",
        [Msg.OkayToLose] = "LOSE IT?",
        [Msg.IllGiveYou] = "OFFER: ",
        [Msg.GoldPiecesForYour] = " GOLD FOR ",
        [Msg.IsItADeal] = "AGREED?",
        [Msg.Sold] = "DONE.",
        [Msg.SoldOverloaded] = "TOO HEAVY: THE REST GOES TO THE POOL.",
        [Msg.IdentifyOffer] = "IDENTIFY FOR 200 GOLD:",
        [Msg.IdentifyDeal] = "AGREED?",
        [Msg.IdentifyNoMoney] = "NOT ENOUGH MONEY.",
        [Msg.NothingNew] = "NOTHING MORE TO LEARN ABOUT",
        [Msg.LooksLike] = "IDENTIFIED: ",
        [Msg.TradeWithWhom] = "GIVE IT TO:",
        [Msg.TradeOverloaded] = "TOO HEAVY",
        [Msg.TradeTo] = "GIVE TO:",
        [Msg.TradeSelectCoin] = "WHICH COINS?",
        [Msg.TradeHowMuch] = "HOW MANY ",
        [Msg.WillYouTrade] = "TO GIVE? ",
        [Msg.MoneyToPool] = "TOO HEAVY: THE REST GOES TO THE POOL.",
        [Msg.Overloaded] = "TOO HEAVY",
        [Msg.CoinGems] = "GEMS",
        [Msg.CoinGold] = "GP",
        [Msg.CoinPlatinum] = "PP",
        [Msg.CoinElectrum] = "EP",
        [Msg.CoinSilver] = "SP",
        [Msg.CoinCopper] = "CP",
        [Msg.CoinJewelry] = "JEWELS",
        [Msg.SelectCoin] = "WHICH COINS?",
        [Msg.HowMuch] = "HOW MANY",
        [Msg.WillYouTake] = " TO TAKE?",
        [Msg.NoGems] = "NOTHING TO APPRAISE",
        [Msg.OneGem] = " GEM",
        [Msg.Gems] = " GEMS",
        [Msg.OneJewel] = " JEWEL",
        [Msg.Jewels] = " JEWELS",
        [Msg.FineCollection] = "YOU HAVE:",
        [Msg.GemsItem] = "GEMS",
        [Msg.JewelryItem] = "JEWELS",
        [Msg.AppraisePrompt] = "APPRAISE:",
        [Msg.GemValued] = "THE GEM IS WORTH",
        [Msg.YouCan] = "CHOOSE:",
        [Msg.JewelValued] = "THE JEWEL IS WORTH"
    };
}
