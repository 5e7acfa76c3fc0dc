/*
 * These tests check the game rules by hand-building creatures, party memory and byte tables,
 * calling the rules directly, and then reading back the bytes, lists and results they leave.
 * Helper methods build every fixture fresh for each test, so no state carries from one test to the
 * next. Dice stands in for random rolls: it answers a fixed sequence, so each fight, creation roll
 * and hit-point gain comes out the same on every run. Fights, encounters, camp spells, effect
 * timing, money, shops, temples, character creation, modification and training are each exercised
 * through their public entry points.
 */
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;

namespace GoldBox.Tests.Core;

/// <summary>The rules of fights, encounters, camp, shops, temples, creation and training, on invented
/// creatures and tables.</summary>
public sealed class GameTests
{
    /// <summary>A fixed die: each call answers the next value (mod the sides asked for).</summary>
    static Func<ushort, ushort> Dice(params int[] rolls)
    {
        // The index is captured by the returned lambda, so it persists between calls and each die
        // built by Dice keeps its own position in its sequence.
        int i = 0;
        // A request for zero sides answers 0 without using up a roll. Otherwise the rolls wrap
        // round and are reduced mod the sides: Dice(5, 3) asked for 4 sides gives 1, then 3, then
        // 1 again. Dice(0) therefore answers 0 for every request.
        return n => n == 0 ? (ushort)0 : (ushort)(rolls[i++ % rolls.Length] % n);
    }

    /// <summary>Combat tables where every code steps for 1 but 30 (a wall), each size-1 icon
    /// fills one cell, and every placement row is open.</summary>
    static CombatTables Tables()
    {
        // Sixty-six entries of four bytes each. The first byte of each entry is set to 1 for codes
        // 1 to 65, code 0 keeps 0, and code 30 is then overwritten with 255.
        var terrain = new byte[264];
        for (int t = 1; t < 66; t++) terrain[t * 4] = 1;
        terrain[30 * 4] = 255;
        var icon = new byte[64];
        icon[10] = 0xFF;
        var ringDir = new byte[16];
        // The sixteen ring entries repeat 0, 2, 4, 6.
        for (int i = 0; i < 16; i++) ringDir[i] = (byte)(2 * (i % 4));
        var rowBand = new byte[60];
        // Thirty two-byte rows: the first byte of each row stays 0 and the second is 10.
        for (int i = 0; i < 30; i++) rowBand[2 * i + 1] = 10;
        return new CombatTables(terrain, icon, ringDir, new byte[16], [0, 2, 4, 6], new byte[8], new byte[8], rowBand);
    }

    /// <summary>
    /// Each creature starts in play at full hit points, with movement 12, two base attacks, one die
    /// of the given sides, and all six abilities at 12. Hostile creatures also get 128 in the Npc
    /// byte.
    /// </summary>
    static EclCharacter Creature(string name, bool hostile, byte hp, byte thac0, byte ac, byte sides)
    {
        var c = new EclCharacter { Name = name };
        c[FightRules.Hostile] = (byte)(hostile ? 1 : 0);
        c[CreatureField.Npc] = (byte)(hostile ? 128 : 0);
        c[FightRules.InPlay] = 1;
        c[CreatureField.Size] = 1;
        c[CreatureField.HpMax] = hp;
        c[FightRules.Hp] = hp;
        c[CreatureField.Thac0Base] = thac0;
        c[CreatureField.AcBase] = ac;
        c[CreatureField.MovementBase] = 12;
        c[CreatureField.BaseAttacks] = 2;
        c[CreatureField.BaseDice] = 1;
        c[CreatureField.BaseSides] = sides;
        for (int a = 0; a < 6; a++) c[CreatureField.Abilities + a] = 12;
        return c;
    }

    /// <summary>A hero against an orc, started from the given area.</summary>
    static (Fight Fight, EclCharacter Hero, EclCharacter Orc) HeroAgainstOrc(FightStartArea area)
    {
        // The hero has 60 hit points and rolls d8. The orc has 6 hit points and rolls d2, so the
        // fight should end within a few rounds.
        var hero = Creature("HERO", false, 60, 40, 60, 8);
        var orc = Creature("ORC", true, 6, 0, 0, 2);
        var memory = new EclMemory { Party = new EclParty() };
        // The orc is placed both among the party members and in the encounter's Monsters and
        // NotParty lists.
        memory.Party.Members.AddRange([hero, orc]);
        var encounter = new EncounterState();
        encounter.Monsters.Add(orc);
        encounter.NotParty.Add(orc);
        var kit = new FightKit
        {
            Tables = Tables(),
            Spells = new SpellTable(new Dictionary<int, SpellInfo>()),
            Items = new BaseItemTable(new byte[2048]),
            AiSteps = new byte[16],
        };
        // The die cycles through 5, 3, 7, 11, 2 and 9 for every roll made during the fight.
        return (kit.Create(memory, encounter, Dice(5, 3, 7, 11, 2, 9), area), hero, orc);
    }

    [Fact]
    public void QuickFightRunsUntilTheMonsterIsDown()
    {
        var (fight, hero, orc) = HeroAgainstOrc(new FightStartArea
        {
            Map = AreaMap.Unread(), PartyX = 8, PartyY = 8, PartyFacing = 2, EclBlock = 1,
        });

        // Fifty is the cap on rounds. The range check below requires the fight to end before
        // reaching that cap.
        int rounds = fight.Run(50);

        Assert.InRange(rounds, 1, 49);
        Assert.Equal(0, orc[FightRules.InPlay]);
        Assert.True(orc[FightRules.Status] >= (byte)CreatureStatus.Dying);
        Assert.Equal(1, hero[FightRules.InPlay]);
    }

    [Fact]
    public void AFightInViewZeroIsPlacedOnTheWildernessArenaWithoutAMap()
    {
        var (fight, _, _) = HeroAgainstOrc(new FightStartArea
        {
            ViewMode = 0, PartyX = 8, PartyY = 8, PartyFacing = 2, WildX = 8, WildY = 8,
        });

        // Without an area map, both creatures still get placed: one hero and one orc.
        Assert.Equal(2, fight.List.Count);
    }

    /// <summary>
    /// With 5 hit points, damage of exactly 5 leaves Unconscious, 3 over leaves Dying, and 15 over
    /// leaves Dead. In all three cases the creature leaves play.
    /// </summary>
    [Theory]
    [InlineData(5, 5, CreatureStatus.Unconscious)]
    [InlineData(5, 8, CreatureStatus.Dying)]
    [InlineData(5, 20, CreatureStatus.Dead)]
    public void DamageLeavesTheStatusTheOverkillGives(byte hp, byte damage, CreatureStatus status)
    {
        var c = Creature("ANN", false, hp, 0, 50, 4);

        FightRules.InflictDamage(c, damage, new FightState());

        Assert.Equal((byte)status, c[FightRules.Status]);
        Assert.Equal(0, c[FightRules.InPlay]);
    }

    [Fact]
    public void ADyingCreatureDiesWhenItsCounterPassesNine()
    {
        var c = Creature("ANN", false, 2, 0, 50, 4);
        var state = new FightState();
        // This is 3 points over its 2 hit points, the same overkill that gives Dying in the theory
        // above.
        FightRules.InflictDamage(c, 5, state);
        // Byte 14 of the creature's fight record is the counter. Setting it to 9 means the next
        // end of round pushes it past nine.
        state.Record(c)[14] = 9;

        FightRules.EndOfRoundCreature(c, state, NoFightEffects.Instance);

        Assert.Equal((byte)CreatureStatus.Dead, c[FightRules.Status]);
    }

    [Fact]
    public void TheDungeonArenaWallsTheClosedSides()
    {
        var planes = new byte[AreaMap.PlanesLength];
        // The index reads as y * 16 + x, so setting the same bit at 8 * 16 + 9 below closes the
        // square east of the party.
        planes[8 * 16 + 8] = 0x10;                  // a wall north of (8, 8)
        var map = new AreaMap(planes);
        var arena = new CombatArena();

        // The party is at (8, 8). Dice(0) keeps any random choice inside the builder fixed.
        ArenaBuilder.BuildDungeon(arena, Tables(), map, 8, 8, 1, Dice(0));

        Assert.Equal(1, ArenaBuilder.WallBetween(map, 1, 8, 8, 0));
        Assert.Equal(0, ArenaBuilder.WallBetween(map, 1, 8, 8, 2));
        // North-east: round the wall by the east square, until that square is closed north too.
        Assert.Equal(0, ArenaBuilder.WallBetween(map, 1, 8, 8, 1));
        // The planes array is changed in place, and a fresh AreaMap is built from it for the
        // second query.
        planes[8 * 16 + 9] = 0x10;
        Assert.Equal(1, ArenaBuilder.WallBetween(new AreaMap(planes), 1, 8, 8, 1));
        // The wall runs on the line above the party's block, corners included; the block's first
        // cell, where the party's placement starts, is ground.
        Assert.All(Enumerable.Range(20, 7), x => Assert.Equal(ArenaBuilder.Wall, arena[x, 9]));
        Assert.Equal(1, arena[22, 10]);
        Assert.Equal(1, arena[23, 11]);
        Assert.Equal(1, arena[28, 10]);
    }

    /// <summary>
    /// Byte 46 of an item record holds its type, and byte 52 is 1 when the item is readied, 0
    /// otherwise.
    /// </summary>
    static byte[] Item(int type, bool readied = false)
    {
        var item = new byte[EclCharacter.ItemRecordSize];
        item[46] = (byte)type;
        item[52] = (byte)(readied ? 1 : 0);
        return item;
    }

    [Fact]
    public void WeaponSetsSwapTheMarkedWeapons()
    {
        var types = new BaseItemTable(new byte[2048]);
        // Set takes a type id, an offset into that type's record, and a value. The sword differs
        // by its Flags value, the bow by its Range.
        types.Set(1, 1, 1); types.Set(1, 13, 0xFF); types.Set(1, BaseItemTable.Flags, 16);   // a sword
        types.Set(2, 1, 2); types.Set(2, 13, 0xFF); types.Set(2, BaseItemTable.Range, 10);  // a bow
        var hero = Creature("HERO", false, 20, 10, 50, 8);
        hero[CreatureField.ItemUsability] = 0xFF;
        byte[] sword = Item(1, readied: true), bow = Item(2);
        hero.Items.AddRange([sword, bow]);
        var memory = new EclMemory { Party = new EclParty() };
        memory.Party.Members.Add(hero);
        // The Fight is built directly here rather than through FightKit, with a die that always
        // answers 0 and no encounter creatures.
        var fight = new Fight(memory, new EncounterState(), types, Dice(0), new EndActionsController(),
            new CombatMap(Tables()));
        var marks = new WeaponSetMarks();
        // The marks remember which of this hero's items plays the melee role and which the missile
        // role. WeaponSets reads them to decide what to swap.
        marks.Mark(hero, sword, WeaponRole.Melee);
        marks.Mark(hero, bow, WeaponRole.Missile);
        var sets = new WeaponSets(marks);
        // Stats are computed from the readied sword before the weapon sets are queried.
        fight.RecalculateStats(hero);

        // Fire is offered while the sword is in hand and the bow is marked. After ReadyMissile
        // swaps the readied flags, fire is no longer offered. ReadyMelee then swaps the flags
        // back.
        Assert.True(sets.FireOffered(fight, hero));
        Assert.True(sets.ReadyMissile(fight, hero));
        Assert.Equal((0, 1), (sword[52], bow[52]));
        Assert.True(WeaponSets.MissileInHand(types, hero));
        Assert.False(sets.FireOffered(fight, hero));
        sets.ReadyMelee(fight, hero);
        Assert.Equal((1, 0), (sword[52], bow[52]));
        Assert.False(WeaponSets.CanStrikeAdjacent(types, bow));
    }

    [Fact]
    public void LowMagicResistanceLetsALowLevelSpellThrough()
    {
        var effects = new EffectHandlers(Dice(0)) { CasterLevel = _ => 7 };   // 15 - 20: never resisted
        // A pending value that is still 5 after the handler runs shows the spell was not stopped.
        effects.Cells.PendingEffect = 5;

        effects.CallHandler(106, Creature("ORC", true, 6, 0, 0, 2), null, false);

        Assert.Equal(5, effects.Cells.PendingEffect);
    }

    [Fact]
    public void AComputerCasterPutsASpellOnItselfNotOnItsLastFoe()
    {
        var hero = Creature("HERO", false, 20, 10, 50, 8);
        var orc = Creature("ORC", true, 6, 0, 0, 2);
        var memory = new EclMemory { Party = new EclParty() };
        memory.Party.Members.AddRange([hero, orc]);
        var fight = new Fight(memory, new EncounterState(), new BaseItemTable(new byte[2048]), Dice(0),
            new EndActionsController(), new CombatMap(Tables()));
        var table = new SpellTable(new Dictionary<int, SpellInfo> { [1] = new(0, 1, 0, 0, 0, 0, 15, 0, 0, 0, 0, 1, 0, 0, 0, 0) });
        var spells = new FightSpells(table, new EffectHandlers(Dice(0)), Dice(0));
        // Setting Other on the orc's record marks the hero as the foe it struck last, which
        // PickAuto must ignore for this spell.
        fight.Record(orc).Other = hero;                           // the foe it struck last

        // The orc casts spell 1, the only entry in the table. Only the orc ends up in Targets.
        Assert.True(spells.PickAuto(fight, orc, 1));

        Assert.Equal([orc], spells.Targets);
    }

    /// <summary>
    /// The same menu index 3 means Parley in the combat menu but Advance in the distant one.
    /// </summary>
    [Theory]
    [InlineData(3, EncounterMenuKind.CombatWaitFleeParley, EncounterChoice.Parley)]
    [InlineData(3, EncounterMenuKind.Distant, EncounterChoice.Advance)]
    public void EncounterMenuItemsAreTheirChoices(int index, EncounterMenuKind kind, EncounterChoice choice)
        => Assert.Equal(choice, EncounterRules.Choice(index, kind));

    [Fact]
    public void AnEncounterResolvesFromTheReactionAndTheChoice()
    {
        Assert.Equal(EncounterMenuKind.Distant, EncounterRules.MenuKind(2, outdoors: false));
        // Index 2 of the distant menu resolves to Flee with these arguments. The second call
        // passes Flee directly, changes the fifth argument from 12 to 3, and gets Combat instead.
        var fled = EncounterRules.Resolve(0, EncounterRules.Choice(2, EncounterMenuKind.Distant), 2, 12, 12, 6, 6);
        Assert.Equal(EncounterResult.Flee, fled.Result);
        var fight = EncounterRules.Resolve(0, EncounterChoice.Flee, 2, 12, 3, 6, 6);
        Assert.Equal(EncounterResult.Combat, fight.Result);
    }

    /// <summary>
    /// The two spells differ only in their second value.
    /// </summary>
    static SpellTable Spells() => new(new Dictionary<int, SpellInfo>
    {
        [1] = new(0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0),
        [2] = new(0, 3, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0, 0),
    });

    [Fact]
    public void ACampRestMemorisesTheMarkedSpell()
    {
        // The predicate answers false for every spell.
        var spells = new CampSpells(Spells(), _ => false);
        var cleric = Creature("ANN", false, 8, 0, 50, 4);
        cleric[CreatureField.ClericSlots] = 1;

        Assert.True(spells.MarkMemorise(cleric, 1));
        Assert.False(spells.MarkMemorise(cleric, 1));             // the one level-1 slot is taken
        // Preparing the one marked spell takes 255 minutes: 4 hours 15 minutes.
        Assert.Equal(4 * 60 + 15, spells.PrepMinutes(cleric));
        Assert.Equal([1], spells.List(cleric, CampSpells.ListKind.ToMemorise).Select(r => r.Spell));
        Assert.Empty(spells.List(cleric, CampSpells.ListKind.Memorised));

        bool done = false;
        var learnt = new List<int>();
        // FinishMemorise returns 0, and the callback receives each learnt spell, so the list ends
        // up holding only spell 1.
        Assert.Equal(0, spells.FinishMemorise(cleric, ref done, (_, s) => learnt.Add(s)));

        Assert.Equal([1], learnt);
        Assert.Equal(new CampSpellRow(1, false, null, 1), spells.List(cleric, CampSpells.ListKind.Memorised).Single());
        var memory = new EclMemory();
        // Writing 1 to the anti-magic cell refuses casting in camp but still allows memorising.
        memory.Write(CampSpells.AntiMagicCell, 1);
        Assert.Equal(CampRefusal.NoMagicHere, CampSpells.Check(CampActivity.Cast, cleric, memory));
        Assert.Equal(CampRefusal.None, CampSpells.Check(CampActivity.Memorise, cleric, memory));
    }

    [Fact]
    public void AnEffectRunningOutAgesTheOneBeforeItOnlyOnce()
    {
        var ann = Creature("ANN", false, 8, 0, 50, 4);
        // Durations are 30, 5 and 30. Byte 1 of each returned record counts down from the duration
        // given.
        var first = EffectHandlers.AddEffect(ann, 1, 30, 0, false);
        EffectHandlers.AddEffect(ann, 2, 5, 0, false);            // runs out in this step
        var third = EffectHandlers.AddEffect(ann, 3, 30, 0, false);
        var memory = new EclMemory { Party = new EclParty() };
        memory.Party.Members.Add(ann);

        // A 5-minute step runs the middle effect out, and the callback removes it from the list
        // during the pass. The records on either side must each lose exactly 5, ending at 25, not
        // be stepped twice or skipped.
        CampTime.TimeOutEffects(memory, new byte[72], false, 5, CampTime.Minutes, (c, e) => c.Effects.Remove(e));

        Assert.Equal([first, third], ann.Effects);
        Assert.Equal((25, 25), (first[1], third[1]));
    }

    [Fact]
    public void BackspaceInTheMoneyFieldClearsTheLastDigitShown()
    {
        // Typed and ProgramCells must stay in step. After typing 1 and 2, a backspace leaves "1"
        // in both.
        var money = new MoneyInput(500);
        money.Key('1');
        money.Key('2');

        money.Backspace();

        Assert.Equal("1", money.Typed);
        Assert.Equal("1", money.ProgramCells);
    }

    [Fact]
    public void AShopSaleGivesACopyForTheCharactersGold()
    {
        var buyer = Creature("ANN", false, 8, 0, 50, 4);
        buyer.SetWord(Money.Gold, 10);
        var stock = Item(1);
        // Byte 58 of the record is the price.
        stock[58] = 4;                                            // costs 4 gold
        stock[55] = 1;
        var pool = new uint[7];

        // Ten gold less 4 leaves 6. The item stored on the buyer must be a new array, not the
        // shop's stock record.
        var bought = ShopRules.Buy(buyer, pool, stock, 0, c => { });
        // This copy of the item costs 50, more than the 6 gold left, so the purchase is refused.
        var dear = ShopRules.Buy(buyer, pool, Item(1).Select((b, i) => i == 58 ? (byte)50 : b).ToArray(), 0, c => { });

        Assert.Equal(ShopRules.BuyResult.Bought, bought);
        Assert.Equal(6, Money.CharacterGold(buyer));
        Assert.NotSame(stock, Assert.Single(buyer.Items));
        Assert.Equal(ShopRules.BuyResult.Unaffordable, dear);
    }

    [Fact]
    public void PlatinumForAnOverloadedCharacterAllGoesToThePool()
    {
        var ann = Creature("ANN", false, 8, 0, 50, 4);
        // Weight is already past the limit.
        ann.SetWord(Money.Weight, 1600);                          // over the limit of 1500
        var pool = new uint[7];

        // The call still returns true, but the character's platinum and weight stay unchanged, and
        // all 10 coins land in pool slot 4.
        Assert.True(Money.AddPlatinum(ann, pool, 10, 0));

        Assert.Equal((0, 1600, 10u), ((int)ann.Word(Money.Platinum), (int)ann.Word(Money.Weight), pool[4]));
    }

    [Fact]
    public void TheTempleCuresBlindnessForItsPrice()
    {
        var blind = Creature("ANN", false, 8, 0, 50, 4);
        // Effect 33 is the condition the blindness cure checks for and removes.
        EffectHandlers.AddEffect(blind, 33, 0, 255, false);
        blind.SetWord(Money.Platinum, 250);                       // 1250 gold
        var pool = new uint[7];
        var cure = TempleRules.Cure.Blindness;

        Assert.True(TempleRules.Applies(cure, blind));
        // The character pays, not the pool. Afterwards 250 gold is left of the 1250, so this cure
        // cost 1000 gold.
        Assert.Equal(Money.Payer.Character, Money.Pay(blind, pool, TempleRules.Price(cure)));
        TempleRules.Apply(cure, blind, n => 0);

        Assert.False(blind.HasEffect(33));
        Assert.Equal(250, Money.CharacterGold(blind));
        // The character has only 250 gold left and the pool is empty, so nobody can pay for a
        // raise.
        Assert.Equal(Money.Payer.None, Money.Pay(blind, pool, TempleRules.Price(TempleRules.Cure.Raise)));
    }

    static CreationTables Creation()
    {
        var data = new byte[17100];
        byte[] limits = [3, 3, 18, 18, 100, 50, 3, 18, 3, 18, 3, 18, 3, 18, 3, 18];
        // One 16-byte row of ability limits is written at the offset for race 7.
        limits.CopyTo(data, 15779 + 7 * 16);
        data[16999 + 4] = 1; data[17000 + 4] = 10;                // fighter hit dice: 1d10
        data[1504] = 1; data[2232] = 1; data[2240] = 10;
        var levels = new LevelStatsTables
        {
            Data = new byte[64], Thac0 = 0, ClericSlots = 0, MageSlots = 0, SpellTable = 0, Saves = 0,
            ThiefBase = 0, ThiefRace = 0, ThiefDex = 0,
        };
        return new CreationTables { Data = data, Levels = levels };
    }

    [Fact]
    public void ACreatedCharacterIsKeptAfterItsAbilitiesAreChanged()
    {
        var tables = Creation();
        var items = new BaseItemTable(new byte[2048]);
        // The die cycles through these ten values. Every ability must land in 3 to 18, and hit
        // points in 6 to 10.
        var make = new CharacterCreation(tables, Dice(3, 5, 4, 2, 5, 5, 1, 0, 5, 4));
        make.PickRace(7);
        make.PickGender(0);
        make.PickClass(2);
        make.PickAlignment(0);
        make.Roll(items);
        make.SetName("ANN");
        var ann = make.Character;
        Assert.All(Enumerable.Range(0, 6), a => Assert.InRange(ann[CreatureField.Abilities + a], 3, 18));
        Assert.InRange(ann[CreatureField.HpMax], 6, 10);

        var modify = new CharacterModify(tables, items, ann);
        byte dex = ann[CreatureField.Abilities + 3];
        // Three presses of Next move the cursor to the fourth ability, the one read at Abilities +
        // 3.
        for (int i = 0; i < 3; i++) modify.Press(ModifyKey.Next);
        // Less returns false and lowers that ability by one, but never below 3. Ok returns true
        // and keeps the character.
        Assert.False(modify.Press(ModifyKey.Less));
        Assert.Equal(Math.Max(3, dex - 1), ann[CreatureField.Abilities + 3]);
        Assert.True(modify.Press(ModifyKey.Ok));

        Assert.Equal(1, ann[CharacterModify.TreasureShare]);
        Assert.Equal("ANN", ann.Name);
    }

    [Fact]
    public void AClericRangerTakesItsAgeOffTheClericsTable()
    {
        var tables = Creation();
        tables.Data[16159] = 20; tables.Data[16161] = 1; tables.Data[16162] = 4;   // race 7's cleric: 20 + 1d4
        var make = new CharacterCreation(tables, Dice(0));
        make.PickRace(7);
        // Class 10 takes its age from the cleric entry just written. With every roll answered 0,
        // the expected 24 is the top of the 20 + 1d4 range.
        make.PickClass(10);
        make.PickAlignment(0);

        Assert.Equal(24, make.Character.Word(CreatureField.Age));
    }

    static TrainingTables Training()
    {
        var t = new TrainingTables { Data = new byte[0x4200], Levels = new LevelStatsTables
        {
            Data = new byte[64], Thac0 = 0, ClericSlots = 0, MageSlots = 0, SpellTable = 0, Saves = 0,
            ThiefBase = 0, ThiefRace = 0, ThiefDex = 0,
        } };
        // Hall 4 matches this bit, so hall 1 is refused as the wrong class in the theory below.
        t.Data[t.ClassBits + 2] = 4;                              // the fighter's bit
        // Rows of 56 bytes per class, with four bytes per level. Class 2 needs 2000 experience at
        // level 2 and 4000 at level 3.
        BitConverter.GetBytes(2000).CopyTo(t.Data, t.Experience + 2 * 56 + 2 * 4);
        BitConverter.GetBytes(4000).CopyTo(t.Data, t.Experience + 2 * 56 + 3 * 4);
        int[] coins = [1, 10, 100, 200, 1000];
        // The five coin kinds are worth 1, 10, 100, 200 and 1000.
        for (int k = 0; k < 5; k++) BitConverter.GetBytes(coins[k]).CopyTo(t.Data, t.CoinValues + 4 * k);
        t.Data[t.HitDiceCount + 2] = 1; t.Data[t.HitDiceSides + 2] = 10;
        return t;
    }

    /// <summary>
    /// Each fighter is race 7 at level 1 in class 2, with 10 hit points and the given status,
    /// experience and gold.
    /// </summary>
    static EclCharacter Fighter(int xp, ushort gold, byte status = 0)
    {
        var c = Creature("ANN", false, 10, 0, 50, 8);
        c[CreatureField.Race] = 7;
        c[CreatureField.Levels + 2] = 1;
        c[FightRules.Status] = status;
        c.SetDWord(CreatureField.Experience, (uint)xp);
        c.SetWord(Money.Gold, gold);
        return c;
    }

    /// <summary>
    /// The first row passes every check. Each later row changes one value: status 4, gold 999 (one
    /// short of the 1000 fee), hall 1, or experience 1999 (one below the 2000 needed).
    /// </summary>
    [Theory]
    [InlineData(2500, 1000, 0, 4, TrainingRefusal.None)]
    [InlineData(2500, 1000, 4, 4, TrainingRefusal.Unconscious)]
    [InlineData(2500, 999, 0, 4, TrainingRefusal.BrokePockets)]
    [InlineData(2500, 1000, 0, 1, TrainingRefusal.WrongClass)]
    [InlineData(1999, 1000, 0, 4, TrainingRefusal.NotEnoughExperience)]
    public void TheHallTrainsOnlyAWellOffQualifiedCharacter(int xp, int gold, int status, int hall, TrainingRefusal refusal)
        => Assert.Equal(refusal, TrainingHall.Check(Fighter(xp, (ushort)gold, (byte)status), (ushort)hall, false, Training()).Refusal);

    [Fact]
    public void TrainingRaisesTheLevelAndTakesTheFee()
    {
        var t = Training();
        var ann = Fighter(2500, 1200);
        var offer = TrainingHall.Check(ann, 4, false, t);

        // The level-up spell callback takes the first spell it is offered.
        TrainingHall.Train(ann, offer.Train, false, t, Dice(6), spells => spells[0]);

        // Level 1 becomes 2. Gold 1200 less the 1000 fee leaves 200. With the die answering 6 on
        // ten sides, maximum hit points rise by 7, from 10 to 17.
        Assert.Equal(2, ann[CreatureField.Levels + 2]);
        Assert.Equal(200, ann.Word(Money.Gold));
        Assert.Equal(17, ann[CreatureField.HpMax]);
    }
}
