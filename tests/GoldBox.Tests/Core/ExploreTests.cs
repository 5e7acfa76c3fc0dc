/*
 * Exercises the exploration loop and its helpers. The areas covered are stepping against walls and
 * doors, the door menu and its Bash, Pick and Knock outcomes, overland steps, the script that runs
 * before a forward step, automap save and load, and both overland recovery passes. Most tests
 * build a one-wall map with Planes and place a party at (5, 5) facing north with Walk. FakeUi
 * stands in for the player: it records every door menu and message the loop raises and answers
 * each menu with the preset Answer.
 */
using System.Text.Json.Nodes;
using GoldBox.Core.Doors;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Qol;

namespace GoldBox.Tests.Core;

public class ExploreTests
{
    /// <summary>
    /// Records what the loop asks of the player rather than drawing anything; Camp always declines.
    /// </summary>
    private sealed class FakeUi : IAreaUi
    {
        /// <summary>
        /// The action returned for every door menu; a test sets it before calling Step.
        /// </summary>
        public DoorAction? Answer;
        public List<IReadOnlyList<DoorAction>> Offered { get; } = new();
        public List<AreaMessage> Messages { get; } = new();
        public int Bumps;
        public void Bump() => Bumps++;
        public bool Camp() => false;
        public void Cast() { }
        public DoorAction? ChooseDoorAction(DoorBarrier barrier, IReadOnlyList<DoorAction> choices)
        {
            // Each menu is kept, so a test can check both the exact choices and how many times the
            // party was asked.
            Offered.Add(choices);
            return Answer;
        }
        public void Message(AreaMessage message) => Messages.Add(message);
        public void View() { }
    }

    /// <summary>A 16 x 16 map whose only wall is the north side of (5, 5).</summary>
    private static byte[] Planes(int northWall, DoorBarrier barrier)
    {
        // The array holds consecutive 256-byte planes of 16 x 16 squares, each indexed by y * 16 +
        // x.
        var planes = new byte[AreaMap.PlanesLength];
        // The wall value goes in the upper four bits of square (5, 5) in the first plane.
        planes[5 * 16 + 5] = (byte)(northWall << 4);
        // The barrier for that wall goes at the same square in the fourth plane, 3 * 256 bytes in.
        planes[3 * 256 + 5 * 16 + 5] = (byte)barrier;
        return planes;
    }

    /// <summary>The party at (5, 5) facing north; seed 0 makes the first roll of any die a 1.</summary>
    private static (AreaLoop Loop, FakeUi Ui) Walk(byte[] planes, params EclCharacter[] party)
    {
        var memory = new EclMemory { Party = new EclParty() };
        memory.Party.Members.AddRange(party);
        var ui = new FakeUi();
        // Step moves north from (5, 5), so a completed step ends at (5, 4) and a refused one
        // leaves Y at 5.
        var loop = new AreaLoop(new EclVm(memory, new ScriptedEclHost()), new TurboPascalRandom(0), ui);
        loop.SetMap(new AreaMap(planes, 1));
        memory.Position.X = 5;
        memory.Position.Y = 5;
        memory.Position.Facing = Facing.North;
        return (loop, ui);
    }

    /// <summary>
    /// By default a member has strength 12, no lock skill and no Knock, since 255 means no spell
    /// slot.
    /// </summary>
    private static EclCharacter Member(int strength = 12, int openLocks = 0, byte knockSlot = 255)
    {
        var c = new EclCharacter();
        c[CreatureField.Abilities] = (byte)strength;
        // With openLocks left at 0, neither the level byte nor the skill byte is written, so the
        // member cannot pick.
        if (openLocks > 0)
        {
            c[CreatureField.Levels + 6] = 3;
            c[CreatureField.ThiefSkills + 1] = (byte)openLocks;
        }
        // The Knock spell is placed in the given memorized slot; casting it clears that slot to 0.
        if (knockSlot != 255) c[DoorMember.SpellSlotsOffset + knockSlot] = DoorMember.KnockSpell;
        return c;
    }

    [Theory]
    [InlineData(0, DoorBarrier.Impassable, 4, 0)]   // no wall: a step
    [InlineData(1, DoorBarrier.Passable, 4, 0)]     // an open door
    [InlineData(1, DoorBarrier.Impassable, 5, 1)]   // a wall: a bump
    public void StepMovesThroughOpenSidesAndBumpsWalls(int wall, DoorBarrier barrier, int y, int bumps)
    {
        var (loop, ui) = Walk(Planes(wall, barrier));
        loop.Step();
        Assert.Equal((5, y), ((int)loop.Memory.Position.X, (int)loop.Memory.Position.Y));
        Assert.Equal(bumps, ui.Bumps);
        // None of these cases is a door that needs opening, so the player is never asked.
        Assert.Empty(ui.Offered);
    }

    [Fact]
    public void PickedLockOpensBothFacesAndThePartyWalksThrough()
    {
        // Lock skill 100 against the seeded first roll of 1 makes the pick succeed.
        var (loop, ui) = Walk(Planes(1, DoorBarrier.Closed), Member(openLocks: 100));
        ui.Answer = DoorAction.Pick;
        loop.Step();
        // A closed door offers Bash and Pick; Knock is absent because nobody holds the spell.
        Assert.Equal(new[] { DoorAction.Bash, DoorAction.Pick }, ui.Offered.Single());
        Assert.Equal(4, loop.Memory.Position.Y);
        // The pick leaves this face passable, so the same Step carries the party on to (5, 4).
        Assert.Equal(DoorBarrier.Passable, loop.Map!.Passage(5, 5, Facing.North));
        // The square beyond has its south face opened too.
        Assert.Equal(1, (loop.Map.Planes[3 * 256 + 4 * 16 + 5] >> 4) & 3);
    }

    [Fact]
    public void FailedBashOnABarIsNotOfferedAgainAndTheDoorSeals()
    {
        // The lock skill is given only to show that Pick is still withheld on a bar.
        var (loop, ui) = Walk(Planes(1, DoorBarrier.Barred), Member(strength: 3, openLocks: 90));
        ui.Answer = DoorAction.Bash;
        loop.Step();
        // A bar cannot be picked; strength 3 bends no bars.
        Assert.Equal(new[] { DoorAction.Bash }, ui.Offered.Single());
        // After the failed bash the party stays at Y 5 and bumps once.
        Assert.Equal((5, 1), ((int)loop.Memory.Position.Y, ui.Bumps));
        // A second step raises no new menu, because the failed bash is remembered. The party bumps
        // again and the bar now reads as impassable.
        loop.Step();
        Assert.Single(ui.Offered);
        Assert.Equal(2, ui.Bumps);
        Assert.Equal(DoorBarrier.Impassable, loop.Map!.Passage(5, 5, Facing.North));
        // Leaving the square forgets who tried: the flags let a fresh door be bashed again.
        loop.DoorFlags.Reset();
        Assert.Equal(new[] { DoorAction.Bash }, DoorRules.MenuChoices(DoorBarrier.Barred,
            [DoorMember.FromCharacter(loop.Memory.Party!.Members[0])], loop.DoorFlags));
    }

    [Fact]
    public void BashUsesTheStrongestAndKnockSpendsItsSlot()
    {
        var members = new[] { Member(strength: 9), Member(strength: 18), Member(knockSlot: 4) };
        // The roll of 1 lets member 1, the strength-18 one, open the door; the weaker members are
        // not chosen.
        var bash = DoorRules.Bash(DoorBarrier.Closed, members.Select(DoorMember.FromCharacter).ToList(),
            new TurboPascalRandom(0), new DoorMenuFlags());
        Assert.Equal((true, 1), (bash.Opened, bash.Member));

        var (loop, ui) = Walk(Planes(1, DoorBarrier.Barred), members);
        ui.Answer = DoorAction.Knock;
        loop.Step();
        // Nobody has a lock skill and bars cannot be picked, so only Bash and Knock appear.
        Assert.Equal(new[] { DoorAction.Bash, DoorAction.Knock }, ui.Offered.Single());
        Assert.Equal(4, loop.Memory.Position.Y);
        Assert.Equal(0, members[2][DoorMember.SpellSlotsOffset + 4]);
    }

    [Fact]
    public void NobodyAbleMeansNoChoices()
    {
        var dead = Member(openLocks: 100, knockSlot: 0);
        // A member whose Status byte is 2 offers nothing, whatever skills or spells they carry.
        dead[CreatureField.Status] = 2;
        Assert.Empty(DoorRules.MenuChoices(DoorBarrier.Closed, [DoorMember.FromCharacter(dead)], new DoorMenuFlags()));
        // A passable barrier needs no menu, so an able member also gets no choices.
        Assert.Empty(DoorRules.MenuChoices(DoorBarrier.Passable, [DoorMember.FromCharacter(Member())], new DoorMenuFlags()));
    }

    [Theory]
    [InlineData(1, 2, null)]                      // open ground: moved
    [InlineData(78, 3, null)]                     // impassable: stays, no message
    [InlineData(102, 3, AreaMessage.RiverBlocks)] // river without the raft
    public void OverlandStepStopsOnBlockedTilesAndRivers(byte tile, int y, AreaMessage? message)
    {
        var (loop, ui) = Walk(new byte[AreaMap.PlanesLength]);
        // A 16 by 8 overland of tile 1, with the tested tile at column 3, row 2, directly north of
        // the start cell (3, 3).
        var tiles = Enumerable.Repeat((byte)1, 16 * 8).ToArray();
        tiles[2 * 16 + 3] = tile;
        loop.OverlandMap = new OverlandMap(16, 8, tiles, []);
        loop.OverlandColumn = _ => 0;
        // With ViewMode 2, Step moves the overland cell held in memory instead of the area
        // position.
        loop.Memory.ViewMode = 2;
        loop.Memory.Write(Overland.CellX, 3);
        loop.Memory.Write(Overland.CellY, 3);
        loop.Step();
        Assert.Equal(y, loop.Memory.Read(Overland.CellY));
        // Only the river row expects a message; the other rows expect none at all.
        Assert.Equal(message is { } m ? new[] { m } : [], ui.Messages);
    }

    [Fact]
    public void ForwardRunsTheScriptThenSteps()
    {
        var (loop, ui) = Walk(Planes(0, DoorBarrier.Impassable));
        // Five vectors (GOTO word) all pointing at one RETURN after the vector table.
        var block = new byte[2 + 20 + 1];
        for (int v = 0; v < 5; v++)
        {
            block[2 + 4 * v] = EclOpcodes.Goto;
            block[3 + 4 * v] = 1;
            block[4 + 4 * v] = 0x14;
            block[5 + 4 * v] = 0x99;
        }
        block[22] = EclOpcodes.Return;
        loop.Vm.LoadScriptBlock(block, 1, 1);
        loop.Memory.Position.Y = 5;
        // Forward first runs the script, which ends on its RETURN, and then makes the ordinary
        // step to Y 4.
        loop.Execute(AreaCommand.Forward);
        Assert.Equal(EclStopReason.RanReturn, loop.Runs[0].Reason);
        Assert.Equal(4, loop.Memory.Position.Y);
        Assert.Equal(0, ui.Bumps);
    }

    [Fact]
    public void AutomapRecordWithNotesRoundTrips()
    {
        var state = new AutomapState();
        var map = new AreaMap(Planes(1, DoorBarrier.Impassable), 7);
        // Recording from (5, 6) facing north marks that square visited; the wall on (5, 5)'s north
        // side limits what is seen.
        state.Record(map, 5, 6, Facing.North, areaMapAllowed: true);
        // Notes are trimmed, upper-cased and cut to 45 characters: " ab " becomes "AB", and the
        // long text stops after "CHA".
        state.SetNote(7, 2, 3, " ab ", "a long note that runs past the forty-five character limit");
        state.SetNote(7, 4, 4, "X", "");
        // Setting empty text on a square removes its note, so only the note at (2, 3) survives.
        state.SetNote(7, 4, 4, "", "");   // removed again

        var loaded = new AutomapState();
        // The state goes through JSON text and back, so anything not serialized would show up as a
        // difference.
        loaded.Load(JsonNode.Parse(state.ToJson()!.ToJsonString()));
        var before = state.Map(7)!;
        var after = loaded.Map(7)!;
        Assert.True(after.AreaMapAllowed);
        Assert.Equal(before.SeenBits, after.SeenBits);
        Assert.Equal(before.VisitedBits, after.VisitedBits);
        Assert.True(after.VisitedBits[6 * 16 + 5]);
        Assert.False(after.SeenBits[4 * 16 + 5]);   // the wall stops the sight north
        var note = Assert.Single(after.Notes);
        Assert.Equal((2, 3), (note.X, note.Y));
        Assert.Equal(new AutomapNote("AB", "A LONG NOTE THAT RUNS PAST THE FORTY-FIVE CHA"), after.Note(2, 3));
        Assert.Null(after.Note(4, 4));
        Assert.False(loaded.IsEmpty);
    }

    [Fact]
    public void RecoveryFramesFollowTheViewPositions()
    {
        // The start view is (1, 2), the end view (5, 6), and (3, 4) is the one position between
        // them.
        var t = new OverlandRecoveryTables([], [], new byte[16], new byte[16], new byte[16], (1, 2), (5, 6), [(3, 4)]);
        var frames = new List<(int, int)>();
        OverlandRecovery.Run(t, true, _ => null, _ => 0, (x, y) => frames.Add((x, y)));
        // Frames are drawn in order: the start view, each listed position, then the end view.
        Assert.Equal(new[] { (1, 2), (3, 4), (5, 6) }, frames);
    }

    [Theory]
    [InlineData(false, 0x00, 24 * 24)]   // the final pass: every pixel of the colour
    [InlineData(true, 0x00, 0)]          // a random pass whose generator gives empty masks
    [InlineData(true, 0xFF, 24 * 24)]    // ... and full ones
    public void AmigaRecoveryRecoloursListedTilesOnTheirPaletteBlock(bool random, byte generator, int changed)
    {
        // An identity colour map, except that colour 3 maps to 9.
        var map = Enumerable.Range(0, 16).Select(c => (byte)c).ToArray();
        map[3] = 9;
        var t = new AmigaOverlandRecoveryTables([7], [], map, (0, 0), (0, 0), [(0, 0)],
            Enumerable.Repeat(generator, 16).ToArray(), new byte[16]);
        Assert.Null(t.Problem());
        // Tile 7 is listed in the tables; every pixel is colour 3 in the palette block starting at
        // 32.
        var listed = Enumerable.Repeat((byte)(32 + 3), 24 * 24).ToArray();
        var other = (byte[])listed.Clone();
        (byte[], int)? Tile(int id) => id == 7 ? (listed, 32) : id == 8 ? (other, 32) : null;
        if (random) AmigaOverlandRecovery.Pass(t, Tile, true, new AmigaOverlandRecovery.Generator(t), () => 0);
        else AmigaOverlandRecovery.ApplyFinal(t, Tile);
        // The final pass recolours all 576 pixels. A random pass recolours none when the generator
        // bytes are 0x00 and all when they are 0xFF.
        Assert.Equal(changed, listed.Count(p => p == 32 + 9));
        // Tile 8 is not listed, so its pixels keep colour 35.
        Assert.All(other, p => Assert.Equal(32 + 3, p));
    }
}
