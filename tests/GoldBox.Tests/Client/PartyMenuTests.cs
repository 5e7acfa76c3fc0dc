/*
 * Drives the party menu as a player would. Start opens the sample module, wires a ClientPlayer to
 * the script runner and saves the named characters into a roster under a per-test folder. It then
 * starts PartyMenuFlow on the runner and pushes a PartyMenuScreen over it. Press feeds keys to
 * whichever screen is on top and waits out timed pauses, so each test is a key sequence followed
 * by checks on the party, the roster, the save files or the runner's pending request. Start has to
 * run before any Press, since the flow, roster and screen are all made there.
 */
using System.Runtime.CompilerServices;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Client.Screens;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Por;
using Microsoft.Xna.Framework.Input;

namespace GoldBox.Tests.Client;

/// <summary>
/// The party menu's jobs on the invented module (tests/data/sample-module), joined as the
/// client's Program joins them: the flow on the script runner, the party menu screen over it,
/// driven with the default keys; the roster and saves in a folder of the test's own.
/// </summary>
public sealed class PartyMenuTests : IDisposable
{
    /// <summary>
    /// A fresh folder per instance holds the roster and the save files; Dispose deletes it only if
    /// something created it.
    /// </summary>
    readonly string _folder = Path.Combine(Path.GetTempPath(), "goldbox-menu-" + Guid.NewGuid().ToString("N"));
    readonly TestHost _host = new();
    readonly ActionInput _input = new(InputBindings.Defaults());
    readonly IndexedFrame _frame = new(320, 200);
    readonly ScriptRunner _runner = new();
    TimeSpan _now;
    /// <summary>
    /// _game stays null until NewGame or LoadGame sets it, and the player's delegates read it only
    /// when called.
    /// </summary>
    PorGame? _game;
    PorRoster _roster = null!;
    PartyMenuFlow _flow = null!;

    public void Dispose()
    {
        // The runner is disposed first, then the folder is removed.
        _runner.Dispose();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }


    /// <summary>
    /// An empty screen that the menu screen is given to open once the party begins; the begin test
    /// checks that it ends on top.
    /// </summary>
    sealed class Explore : IScreen
    {
        public GameAction? MapClick(ScreenClick click) => null;
        public void Update(ActionInput input) { }
        public void Draw(IndexedFrame frame, ActionInput input) { }
    }

    /// <summary>
    /// CallerFilePath supplies this source file's path at compile time, so the module is found
    /// relative to it under data/sample-module, wherever the tests run from.
    /// </summary>
    static string Module([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "data", "sample-module"));

    /// <summary>The party menu at the client's start on the module, with these roster characters.</summary>
    void Start(string? word = null, params string[] roster)
    {
        var content = PorModule.Open(Module());
        var art = PorViewArt.Load(content);
        // The memory lambda reads _game each time it is called, by which point the flow's NewGame
        // or LoadGame has set it.
        var player = new ClientPlayer(_runner, () => _game!.Memory)
        {
            Resources = ClientResources.Load(content), Game = () => _game, SaveFolder = _folder, ProgramWord = word,
        };
        // These runner hooks tell the player when a menu is asked and when it is answered.
        _runner.Answered = player.MenuEnded;
        _runner.Asking = player.MenuAsked;
        var who = new PorPlayer(player, player, player, player, player.Chooser, true, null, player.Qol);
        var program = content.Program()!;
        _roster = new PorRoster(Path.Combine(_folder, "characters"));
        // The roster characters are saved before the flow is built, so the menu sees them from its
        // first draw.
        foreach (var name in roster) _roster.Save(Made(program.CreationTables()!, name));
        string Save(char slot) => Path.Combine(_folder, PorEngineSave.FileName(slot));
        _flow = new PartyMenuFlow(_runner.Ask, new PartyMenuTexts(program, player.Resources), program.CreationTables()!,
            PorFight.Kit(content)!.Items, _roster, 7)
        {
            NewGame = (party, seed) => _game = PorGame.NewGame(content, art, party, who, seed),
            SaveSlots = () => [.. "ABCDEFGHIJ".Where(s => File.Exists(Save(s)))],
            SaveGame = (slot, party, loaded) => player.SaveAtPartyMenu(slot, party, content, loaded),
            LoadGame = (slot, seed, started) => _game = PorGame.LoadAtPartyMenu(content, art, Save(slot), who, seed, 0,
                g => { _game = g; started(g); }, null),
            Resources = player.Resources,
            ProgramWord = () => player.ProgramWord,
        };
        // The flow runs on the runner, and the screen reads the runner's pending requests.
        _runner.Start(_flow.Run);
        _host.Push(new PartyMenuScreen(_flow, _runner, _host, art.Font, player.Resources, new ClientArt(content, art, new(), PorArtChoice.Dos),
            _ => new Explore()) { Program = program, Items = PorFight.Kit(content)!.Items });
        // A first draw before any key, as when the client shows the screen.
        _host.Top.Draw(_frame, _input);
    }

    /// <summary>A human warrior made with the module's creation tables.</summary>
    static EclCharacter Made(CreationTables tables, string name)
    {
        // The roll function returns half of its argument, so every roll made here comes out the
        // same on each run.
        var make = new CharacterCreation(tables, n => (ushort)(n / 2));
        // Race 7 and class 2 are the human and warrior that the create test also checks.
        make.PickRace(7);
        make.PickClass(2);
        make.Roll(new BaseItemTable([]));
        make.SetName(name);
        return make.Character;
    }

    /// <summary>Each key down and up again, read by the screen on top, which then draws.</summary>
    void Press(params Keys[] keys)
    {
        foreach (var key in keys)
        {
            // Key down, then key up, each with the clock one second further on, so input sees a
            // fresh press and a release.
            _input.Update(new KeyboardState(key), default, default, _now += TimeSpan.FromSeconds(1), _ => null);
            _host.Top.Update(_input);
            _input.Update(new KeyboardState(), default, default, _now += TimeSpan.FromSeconds(1), _ => null);
            _host.Top.Update(_input);
            _host.Top.Draw(_frame, _input);
            // A timed pause (a hall message) runs out on the screen's own clock.
            for (var wait = 0; _runner.Pending is DelayRequest { ReportInput: false } && wait < 300; wait++)
            {
                Thread.Sleep(10);
                _host.Top.Update(_input);
            }
        }
        // A fault on the runner's side fails the test at the key sequence that caused it.
        Assert.Null(_runner.Fault);
    }

    /// <summary>
    /// Each character must be a Keys name, so only letters work here: "WREN" presses W, R, E and N.
    /// </summary>
    void Type(string text) => Press([.. text.Select(c => Enum.Parse<Keys>(c.ToString()))]);

    EclParty Party => _flow.Party;

    [Fact]
    public void Create_picks_race_gender_class_alignment_rolls_names_and_keeps_into_the_roster()
    {
        Start();
        // Five downs move the cursor to human.
        Press(Keys.C, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Down, Keys.Enter);   // human
        Press(Keys.Enter, Keys.Down, Keys.Enter, Keys.Enter);          // male, warrior, the first alignment
        Press(Keys.N, Keys.Y);                                          // roll again, keep
        Type("WREN");
        Press(Keys.Enter, Keys.H, Keys.K, Keys.E, Keys.Y);              // next head, keep; the icon kept

        // Keeping puts the new character into the roster only; the party stays empty.
        Assert.Equal(["WREN"], _roster.Entries(null));
        var made = _roster.Load("WREN")!;
        Assert.Equal((7, 2, 2), (made[CharacterCreation.Race], made[CharacterCreation.Class], made[CharacterCreation.PortraitHead]));
        Assert.InRange(made[CharacterCreation.HpMax], 6, 10);       // a d10 floored at two-thirds
        Assert.Empty(Party.Members);
    }

    [Fact]
    public void Add_takes_a_roster_character_and_remove_puts_it_back()
    {
        Start(null, "ASH", "BIRCH");
        // Down picks BIRCH, the second roster entry, and adding takes it out of the roster.
        Press(Keys.A, Keys.Down, Keys.Enter, Keys.E);
        Assert.Equal("BIRCH", Assert.Single(Party.Members).Name);
        Assert.Equal(["ASH"], _roster.Entries(null));

        Press(Keys.R);
        Assert.Empty(Party.Members);
        Assert.Equal(["ASH", "BIRCH"], _roster.Entries(null));
    }

    [Fact]
    public void Drop_asks_twice_and_the_character_is_gone()
    {
        Start(null, "ASH");
        // Drop needs two yes answers before the character leaves both the party and the roster.
        Press(Keys.A, Keys.Enter, Keys.E, Keys.D, Keys.Y, Keys.Y);
        Assert.Empty(Party.Members);
        Assert.Empty(_roster.Entries(null));
    }

    [Fact]
    public void Modify_raises_strength_and_keep_holds_it()
    {
        Start(null, "ASH");
        Press(Keys.A, Keys.Enter, Keys.E);
        var strength = Party.Current![CharacterCreation.Abilities];
        Press(Keys.M, Keys.Up, Keys.Enter);
        Assert.Equal(strength + 1, Party.Current[CharacterCreation.Abilities]);
    }

    [Fact]
    public void The_password_opens_train_and_a_warrior_trains_to_level_2()
    {
        // "ROWAN" is the program word, and until it is given T offers no training, so the level
        // stays at 1.
        Start("ROWAN", "ASH");
        Press(Keys.A, Keys.Enter, Keys.E, Keys.T);
        Assert.Equal(1, Party.Current![CharacterCreation.Levels + 2]);  // no Train row before the word
        Press(Keys.J, Keys.T, Keys.Y);
        Assert.Equal(2, Party.Current![CharacterCreation.Levels + 2]);
    }

    [Fact]
    public void View_shows_the_sheet_and_the_items_page()
    {
        Start(null, "ASH");
        Press(Keys.A, Keys.Enter, Keys.E);
        Party.Current!.Items.Add([.. new byte[46], 1, 1, 9, .. new byte[14]]);
        Press(Keys.V, Keys.I);
        // The items page request lists the added item's name.
        var page = Assert.IsType<CharacterPageRequest>(_runner.Pending);
        Assert.Contains(page.Page.Rows, r => r.Contains("IRON BLADE"));
        // Two escapes leave the items page and the sheet, which returns the menu request.
        Press(Keys.Escape, Keys.Escape);
        Assert.IsType<PartyMenuRequest>(_runner.Pending);
    }

    [Fact]
    public void Save_writes_a_slot_and_load_brings_the_party_back()
    {
        Start(null, "ASH");
        Press(Keys.A, Keys.Enter, Keys.E, Keys.S, Keys.C);
        Assert.True(File.Exists(Path.Combine(_folder, PorEngineSave.FileName('C'))));
        // Remove empties the party, then loading slot C brings ASH back.
        Press(Keys.R, Keys.L, Keys.Enter);
        Assert.Equal("ASH", Assert.Single(Party.Members).Name);
    }

    [Fact]
    public void Begin_adventuring_runs_script_0_into_the_first_area()
    {
        Start(null, "ASH");
        Press(Keys.A, Keys.Enter, Keys.E, Keys.B);
        Assert.NotNull(_game);
        Assert.Same(_game, _flow.Started);
        Assert.NotNull(_game.Loop.Map);
        Assert.IsType<Explore>(_host.Top);
    }

    [Fact]
    public void Exit_asks_and_saves_an_unsaved_party_first()
    {
        Start(null, "ASH");
        // Exiting with an unsaved party asks first; Y and then A save into slot A before the host
        // quits.
        Press(Keys.A, Keys.Enter, Keys.E, Keys.E, Keys.Y, Keys.A);
        Assert.True(_host.Quitted);
        Assert.True(File.Exists(Path.Combine(_folder, PorEngineSave.FileName('A'))));
    }
}
