/*
 * Lists the client's own messages as a plain enum, numbered from zero in the order written
 * (CureAnyway is 0, WillOnlyCost 1), while the text lookup goes by the member's name.
 */
namespace GoldBox.Client.Play;

/// <summary>
/// The client's own messages. Each name is also the key the game's text files use for it
/// ("Msg." + name), so GameText finds a file text under the same word.
/// </summary>
public enum Msg
{
    /// <summary>
    /// Inserting or moving a member renumbers every later one, and renaming one changes the key its
    /// text must be stored under.
    /// </summary>
    CureAnyway, WillOnlyCost, GoldPieces, PayForCure, TempleNoMoney, IsCured, HowCanWeHelp, NotBlind, NotDiseased,
    NotDead, NotPoisoned, NotCursed, NotStoned, TempleMoneyLeft, TempleGoBack, LostDuel, RiverBlocks, NoAreaMapHere,
    HmenuButton, HmenuEnter, EncounterMenuParley, EncounterMenuAdvance, BothSidesWait, MonstersFlee,
    ParleyAttitudes, WonDuel, PartyWon, PartyFled, FoundTreasure, DuelistReceives, EachReceives, ExperiencePoints,
    PressEnter, LootTitle, ItemsHeader, TakePrompt, TreasureLeft, ClaimTreasure, TakesShare, MonstersRejoice,
    ShareContinue, EndTitle, PressAnyKey, PartyKilled, DamageContinue, DamageDies, DamageHitFor, DamagePoints,
    DamageHitContinue, ShopTitle, ShopOverloaded, ShopNoMoney, ShopMoneyLeft, ShopGoBack, MakesCamp, CampPrompt,
    QuitToDos, NoMagicHere, NoCondition, CondCast, CondMemorise, CondScribe, NoSpellsMemorised, CanMemorise,
    ClericSpells, MageSpells, MemoriseThese, CannotMemorise, MemoriseTheseAgain, ScribeThese, NoCopyableScrolls,
    AlreadyKnow, AlreadyScribing, CannotScribe, ScribeTheseAgain, Funky, NoSpellEffects, DisplayTitle, PartyOrder,
    HasBeenSelected, QuitToDosDrop, WillBeGone, DropFromParty, BidsFarewell, DumpedInDitch, SighOfRelief,
    /// <summary>
    /// Faster, Slower and SpeedExit repeat CombatMsg names, as do Casts, ViewPrompt, SelectCoin and
    /// HowMuch further on; the prefix keeps each pair as two keys.
    /// </summary>
    GameSpeedIs, SpeedRange, Faster, Slower, SpeedExit, GameSpeedPrompt, AlterPrompt, MonstersOn, MonstersOff,
    PortraitsOn, PortraitsOff, PicsExit, RestTime, RestMenu, PartyHealed, HasMemorised, HasScribed, StopResting,
    Interrupted, SaveWhich, SaveSlots, Saving, SpellsWord, InMemory, InSpellBook, OnScroll, OnScrolls,
    ToBeMemorised, ToBeScribed, ChooseSpell, CastAction, MemoriseAction, ScribeAction, CastOnWhom, CombatOnly,
    LoseIt, ThatItem, CombatOnlyItem, UseIt, Casts, Age, Str, Int, Wis, Dex, Con, Cha, Level, Exp, Status,
    Encumbrance, Movement, ViewPrompt, NpcTag, WeaponLabel, ArmorLabel, AcLabel, HpLabel, Thac0Label, DamageLabel,
    /// <summary>
    /// MustBeUnreadied, ScribeWarning and OkayToLose also occur in CombatMsg, and since
    /// Msg.OkayToLose is a different key from CombatMsg.OkayToLose, each can have its own wording.
    /// </summary>
    MustBeUnreadied, ScribeWarning, OkayToLose, IllGiveYou, GoldPiecesForYour, IsItADeal, Sold, SoldOverloaded,
    IdentifyOffer, IdentifyDeal, IdentifyNoMoney, NothingNew, LooksLike, TradeWithWhom, TradeOverloaded, TradeTo,
    TradeSelectCoin, TradeHowMuch, WillYouTrade, MoneyToPool, Overloaded, CoinGems, CoinGold, CoinPlatinum,
    CoinElectrum, CoinSilver, CoinCopper, CoinJewelry, SelectCoin, HowMuch, WillYouTake, NoGems, OneGem, Gems,
    /// <summary>
    /// JewelValued ends the list, and members appended after it shift no existing number.
    /// </summary>
    OneJewel, Jewels, FineCollection, GemsItem, JewelryItem, AppraisePrompt, GemValued, YouCan, JewelValued,
}
