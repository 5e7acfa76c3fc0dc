using GoldBox.Core.Doors;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Por;

namespace GoldBox.Tests.Data;

/// <summary>
/// The invented module of <see cref="TinyModule"/> opened as game content, played through a
/// <see cref="PorGame"/> and saved.
/// </summary>
public class ModuleGameTests : IDisposable
{
    private readonly string _root = TinyModule.Write();

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private sealed class QuietArea : IAreaUi
    {
        public void Bump() { }
        public bool Camp() => false;
        public void Cast() { }
        public DoorAction? ChooseDoorAction(DoorBarrier barrier, IReadOnlyList<DoorAction> choices) => null;
        public void Message(AreaMessage message) { }
        public void View() { }
    }

    private static PorPlayer Player() =>
        new(new ScriptedEclHost(), new ScriptedEncounterUi(), new RecordingCombatRunner(), new QuietArea());

    private static EclParty Party(string name)
    {
        var record = new byte[EclCharacter.RecordSize];
        record[0] = (byte)name.Length;
        System.Text.Encoding.ASCII.GetBytes(name).CopyTo(record, 1);
        var party = new EclParty();
        party.Members.Add(new EclCharacter(record));
        party.CurrentIndex = 0;
        return party;
    }

    [Fact]
    public void Open_reads_the_map_script_item_types_and_rules()
    {
        var module = PorModule.Open(_root);

        Assert.Equal(1, module.ScriptDisk(0));
        var block = module.LoadBlock(1, 0);
        Assert.NotNull(block);
        Assert.Equal(EclOpcodes.Exit, block[^1]);
        Assert.Null(module.LoadBlock(2, 0)); // the script lives on disk 1 only
        var map = module.LoadMap(1, 0);
        Assert.NotNull(map);
        Assert.Equal(TinyModule.WallType, map.Wall(TinyModule.WallX, TinyModule.WallY, Facing.North));
        Assert.Equal(3, module.ItemTypes()![1, 0]);
        var program = module.Program()!;
        Assert.Equal([1, 2, 3, 4, 5], program.AiSteps(5));
        Assert.Equal("TOWN10", program.TempleNames()![9]);
    }

    [Fact]
    public void Enter_runs_the_entry_and_loads_its_map_through_the_area_host()
    {
        var module = PorModule.Open(_root);
        var game = PorGame.Enter(module, PorViewArt.Load(module), 0, TinyModule.WallX, TinyModule.WallY, Facing.North,
            Player(), seed: 1);

        Assert.Equal(0, game.Vm.CurrentScript);
        Assert.Equal(1, game.Memory.Disk);
        Assert.Equal(0, game.Loop.Map?.Id);
        // The wall ahead is read from the loaded map at the party's square.
        Assert.Equal(TinyModule.WallType, game.Memory.Position.WallAhead);
    }

    [Fact]
    public void An_engine_save_written_at_the_party_menu_loads_back_with_its_party()
    {
        var module = PorModule.Open(_root);
        var save = PorGame.UnstartedSave(module, Party("ANNA"), 'a');
        var path = Path.Combine(module.Origin, "saves", PorEngineSave.FileName('a'));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        PorEngineSave.Write(path, save);

        Assert.True(PorEngineSave.IsEngineSave(path));
        Assert.Equal(PorEngineSave.ToSavgam(save), PorEngineSave.ToSavgam(PorEngineSave.Read(path)));
        var game = PorGame.LoadAtPartyMenu(module, PorViewArt.Load(module), path, Player(), seed: 1);
        Assert.Equal("ANNA", game.Memory.Party!.Members.Single().Name);
        Assert.Equal((PorGame.NewGameX, PorGame.NewGameY), (game.Memory.Position.X, game.Memory.Position.Y));
    }

    [Fact]
    public void An_original_save_brings_its_members_from_their_files_by_stem()
    {
        var module = PorModule.Open(_root);
        var saves = Directory.CreateDirectory(Path.Combine(_root, "saves")).FullName;
        var memory = new EclMemory(null, module.VmProfile);
        File.WriteAllBytes(Path.Combine(saves, "SAVGAMB.DAT"), PorSaveGame.Build(memory, 2, 'b', 0));
        // Member 1 has a record, one item and a short tail; member 2 has no record and is left out.
        File.WriteAllBytes(Path.Combine(saves, "chrdatb1.sav"), Party("BORIS").Members[0].Record);
        File.WriteAllBytes(Path.Combine(saves, "CHRDATB1.ITM"), new byte[63 + 10]);
        File.WriteAllBytes(Path.Combine(saves, "CHRDATB2.ITM"), new byte[63]);

        var (_, party) = PorShippedSave.Open(module, 'b')!.Value;

        var member = Assert.Single(party.Members);
        Assert.Equal(("BORIS", 1, 0), (member.Name, member.Items.Count, member.Effects.Count));
        Assert.Equal(0, party.CurrentIndex);
    }
}
