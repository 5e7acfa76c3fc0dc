using GoldBox.Client.Play;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Core.Qol;
using GoldBox.Data.Por;

namespace GoldBox.Tests.Client;

/// <summary>The automap's drawing and the camp's rest.</summary>
public sealed class PlayTests
{
    /// <summary>The game text files name each message by its id ("Msg.X", "CombatMsg.X"), so every id must be one of their keys.</summary>
    [Fact]
    public void EveryMessageIdIsAKeyOfTheTextCatalogue()
    {
        var keys = PorTextCatalog.Overlay.Keys.Concat(PorTextCatalog.Image.Keys).ToHashSet();
        var ids = Enum.GetNames<Msg>().Select(n => "Msg." + n).Concat(Enum.GetNames<CombatMsg>().Select(n => "CombatMsg." + n));
        Assert.All(ids, id => Assert.Contains(id, keys));
    }

    /// <summary>A map with a wall north of (1,1), the party standing there facing east, drawn 8 pixels a square.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AutomapDrawsWhatWasSeenWithWallsAndTheParty(bool reveal)
    {
        var planes = new byte[AreaMap.PlanesLength];
        planes[1 * 16 + 1] = 0x10;                      // wall to the north of (1,1), no door
        var map = new AreaMap(planes);
        var record = new AutomapMapRecord();
        record.VisitedBits[1 * 16 + 1] = true;
        var f = new IndexedFrame(200, 200);

        AutomapRender.DrawMap(f, 4, 4, 8, map, record, reveal, (1, 1, 2), (3, 3), AutomapOverlay.None);

        Assert.Equal(AutomapRender.Wall, f[4 + 8 + 1, 4 + 8]);          // the north edge of (1,1)
        Assert.Equal(AutomapRender.Visited, f[4 + 8 + 1, 4 + 8 + 6]);   // its floor
        Assert.Equal(AutomapRender.Party, f[4 + 8 + 6, 4 + 8 + 4]);     // the stroke to the east
        // Unseen squares stay black unless revealed; the cursor frames (3,3) either way.
        Assert.Equal(reveal ? AutomapRender.Seen : (byte)0, f[4 + 2 * 8 + 3, 4 + 2 * 8 + 3]);
        Assert.Equal(AutomapRender.Cursor, f[4 + 3 * 8, 4 + 3 * 8 + 3]);
    }

    sealed class RestUi(params RestTimeMenu.Key[] keys) : ICampRestUi
    {
        public readonly List<(EclCharacter, int)> Learned = [];
        public bool Woken, Healed;
        public void Draw(int highlight) { }
        public bool ChooseRestTime(RestTimeMenu menu)
        {
            bool? go = null;
            foreach (var k in keys) go = menu.Press(k);
            return go == true;
        }
        public bool StopAsked() => false;
        public void ShowRestTime() { }
        public void PartyHealed(bool anyone, bool showRestTime) => Healed = true;
        public void Memorised(EclCharacter who, int spell) => Learned.Add((who, spell));
        public void Scribed(EclCharacter who, int spell) { }
        public void Interrupted() => Woken = true;
    }

    /// <summary>A cleric with Cure Light Wounds marked to learn and 3 hit points missing; the spell table knows spell 3 at level 1.</summary>
    static (EclMemory, EclCharacter, CampRest) Camp(ushort roll)
    {
        var c = new EclCharacter();
        c[FightRules.HpMax] = 8;
        c[FightRules.Hp] = 5;
        c[CampSpells.Memorised + 0] = 3 + 128;
        var memory = new EclMemory { Party = new EclParty() };
        memory.Party.Members.Add(c);
        var spells = new CampSpells(new SpellTable(new Dictionary<int, SpellInfo> { [3] = new(0, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0) }), _ => false);
        var effects = new EffectHandlers(_ => 0);
        var rest = new CampRest(memory, new CampState(), spells, _ => roll,
            (who, e) => effects.RemoveEffect(who, e[0], e), who => effects.RestoreHitPoints(who, 1, false));
        return (memory, c, rest);
    }

    [Fact]
    public void ARestOfADayMemorisesTheSpellAndHeals()
    {
        var (memory, c, rest) = Camp(99);
        // The time starts at the preparation (4 h 15 min for a level-1 spell); one more day is added.
        var ui = new RestUi(RestTimeMenu.Key.Nothing, RestTimeMenu.Key.Interrupt, RestTimeMenu.Key.Forever);

        Assert.False(rest.RestForPreparation(ui));

        Assert.Equal(3, c[CampSpells.Memorised + 0]);
        Assert.Equal([(c, 3)], ui.Learned);
        Assert.Equal(6, c[FightRules.Hp]);
        Assert.False(ui.Healed);                                        // still 2 short of whole
        Assert.Equal(24 * 60 + 4 * 60 + 15, GameClock.TotalMinutes(memory));
    }

    [Fact]
    public void AWakeRollCutsTheRestShortAndEndsTheCamp()
    {
        var (memory, c, rest) = Camp(0);

        Assert.True(rest.RestForPreparation(new RestUi(RestTimeMenu.Key.Forever) is var ui ? ui : null!));

        Assert.True(ui.Woken);
        Assert.Equal(CampRest.IntervalMinutes, GameClock.TotalMinutes(memory));
        Assert.Equal(3 + 128, c[CampSpells.Memorised + 0]);             // not learned yet
    }

    [Fact]
    public void FixCuresTheWoundedAndRestsTheSpellBack()
    {
        var (memory, c, rest) = Camp(5);                                 // a cure of 6; no wake roll under 5
        c[CampSpells.Memorised + 0] = CampFix.CureLightWounds;           // held, ready to cast
        c[FightRules.InPlay] = 1;
        c[FightRules.Hp] = 1;
        var effects = new EffectHandlers(_ => 0);
        var fix = new CampFix(rest, _ => 5, (who, hp) => effects.RestoreHitPoints(who, hp, false));
        var ui = new RestUi();

        Assert.False(fix.Run(ui, () => { }));

        Assert.Equal(7, c[FightRules.Hp]);
        Assert.Equal(CampFix.CureLightWounds, c[CampSpells.Memorised + 0]); // learned again over the rest
        Assert.Equal(4 * 60 + 15, GameClock.TotalMinutes(memory));
        Assert.True(ui.Healed);
        Assert.Equal(1, fix.Missing());
    }

    [Fact]
    public void LeavingTheRestMenuRestsNot()
    {
        var (memory, _, rest) = Camp(99);
        Assert.False(rest.RestForPreparation(new RestUi(RestTimeMenu.Key.None)));
        Assert.Equal(0, GameClock.TotalMinutes(memory));
    }
}
