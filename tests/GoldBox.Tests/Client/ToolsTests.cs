/*
 * Builds the client's tools on the sample module the way the running client wires them together,
 * then drives each one through its screen with simulated key and pad presses and checks what lands
 * in settings, files, bindings or game memory. Each test gets a fresh temp directory, input,
 * 320×200 frame and instant-speed script runner; tests that need a live game call Enter first,
 * which fills _game and _player. Press is the single input path: it feeds ActionInput one frame
 * with the keys down and one with them up, then updates and draws whichever screen is on top of
 * the TestHost stack, so screens pushed by an earlier press get the next one.
 */
using System.Runtime.CompilerServices;
using GoldBox.Characters;
using GoldBox.Client;
using GoldBox.Client.Audio;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Client.Screens;
using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Core.Sound;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Por;
using Microsoft.Xna.Framework.Input;

namespace GoldBox.Tests.Client;

/// <summary>
/// The client's own tools on the sample module, joined as Program joins them: saves, controls,
/// options, sound, art, automap, quick menu, character manager, party tools and the debug monitor.
/// </summary>
public sealed class ToolsTests : IDisposable
{
    /// <summary>
    /// Saves, exported maps, the character library and the roster are all written under this
    /// folder, and Dispose deletes it with everything in it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("goldbox-tools-").FullName;
    readonly TestHost _host = new();
    /// <summary>
    /// SkipPauses is on so the screens under test do not sit waiting out their pauses between the
    /// simulated frames.
    /// </summary>
    readonly ActionInput _input = new(InputBindings.Defaults()) { SkipPauses = true };
    readonly IndexedFrame _frame = new(320, 200);
    /// <summary>
    /// Instant animation speed lets a script run to its next stop within a single call instead of
    /// across many frames.
    /// </summary>
    readonly ScriptRunner _runner = new() { AnimationSpeed = AnimationSpeed.Instant };
    /// <summary>
    /// Advanced by each input update in this class (one second per Press frame, half a second per
    /// quick-menu hold step), so time-based input logic sees the clock move.
    /// </summary>
    TimeSpan _now;
    /// <summary>
    /// Both are set by Enter; tests that never call Enter must not touch them.
    /// </summary>
    PorGame _game = null!;
    ClientPlayer _player = null!;

    public void Dispose()
    {
        // The runner is disposed before the directory is removed.
        _runner.Dispose();
        Directory.Delete(_dir, recursive: true);
    }


    /// <summary>
    /// CallerFilePath makes the compiler pass this source file's own path, so the module is found
    /// from the source tree rather than the build output: …/tests/GoldBox.Tests/Client goes up two
    /// levels to …/tests and then into data/sample-module.
    /// </summary>
    static string Module([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "data", "sample-module"));

    /// <summary>One frame with the keys (or pad buttons) down, one with all up, read by the screen on top.</summary>
    void Press(Keys key, Buttons? button = null)
    {
        // A pad state is built only when a button is given; otherwise the default state has no
        // buttons down.
        var pad = button is { } b ? new GamePadState(default, default, new GamePadButtons(b), default) : default;
        // Keys.None stands for "no key" and yields an empty keyboard state, which is how a
        // pad-only press is sent.
        _input.Update(key == Keys.None ? new KeyboardState() : new KeyboardState(key), pad, default, _now += TimeSpan.FromSeconds(1), _ => null);
        _host.Top.Update(_input);
        // The second frame releases everything, so a screen that acts on press and one that acts
        // on release both see one complete press.
        _input.Update(new KeyboardState(), default, default, _now += TimeSpan.FromSeconds(1), _ => null);
        _host.Top.Update(_input);
        _host.Top.Draw(_frame, _input);
    }

    /// <summary>
    /// Each key is its own full press and release, in order, so a sequence like Up, Up, Enter moves
    /// twice and then confirms.
    /// </summary>
    void Press(params Keys[] keys) { foreach (var k in keys) Press(k, null); }

    /// <summary>
    /// Digits become the D0–D9 key names and letters parse directly as key names, so "4BA0" types
    /// D4, B, A, D0; Enum.Parse is case-sensitive here, so only upper-case letters and digits can
    /// be typed.
    /// </summary>
    void Type(string text) => Press([.. text.Select(c => char.IsDigit(c) ? Enum.Parse<Keys>("D" + c) : Enum.Parse<Keys>(c.ToString()))]);

    /// <summary>Area 0 at the new-game square with a party of two made by the module's tables, as Begin does.</summary>
    void Enter()
    {
        // The module is opened, its art loaded and its creation tables read afresh on each call;
        // the ! assumes the sample module has a program with creation tables.
        var content = PorModule.Open(Module());
        var art = PorViewArt.Load(content);
        var tables = content.Program()!.CreationTables()!;
        EclParty party = new();
        party.Members.Add(Made(tables, "ANN"));
        party.Members.Add(Made(tables, "BO"));
        // The memory getter closes over _game, which is still null here; it is only read once
        // PorGame.Enter has produced a game.
        _player = new ClientPlayer(_runner, () => _game.Memory) { Resources = ClientResources.Load(content), Game = () => _game };
        _player.InstallPaging();
        // The runner's menu answered and menu asked events are routed to the player, so menus that
        // scripts raise reach the client screens.
        _runner.Answered = _player.MenuEnded;
        _runner.Asking = _player.MenuAsked;
        var who = new PorPlayer(_player, _player, _player, _player, _player.Chooser, true, null, _player.Qol);
        _runner.Start(() => _game = PorGame.Enter(content, art, 0, 15, 1, 6, who, 1, g =>
        {
            _game = g;
            g.Memory.Party = party;
            g.Memory.Write(EclProfiles.Por13.Cells.PartySize, (ushort)party.Members.Count);
        }));
        // Any exception raised while entering the game is kept in Fault, so this checks that the
        // start ran cleanly.
        Assert.Null(_runner.Fault);
    }

    static EclCharacter Made(CreationTables tables, string name)
    {
        // The roller returns half of each range it is asked for, so both characters come out the
        // same on every run.
        var make = new CharacterCreation(tables, n => (ushort)(n / 2));
        make.PickRace(7);
        make.PickClass(2);
        make.Roll(new BaseItemTable([]));
        make.SetName(name);
        return make.Character;
    }

    [Fact]
    public void Saves_go_to_more_slots_keep_a_noted_backup_and_rotate_autosaves()
    {
        // The cast is needed for AreaDocument, which the SaveBook uses as the module's area.
        var content = (PorModule)PorModule.Open(Module());
        var book = new SaveBook(new ClientSettings { MoreSaveSlots = true, SaveBackups = true, Autosaves = 3 }, _dir)
            { ModuleArea = content.AreaDocument };
        var save = PorGame.UnstartedSave(content, new EclParty(), SaveBook.BuildLetter('K'));

        book.Write('K', SaveBook.Finish(save, 'K'));
        book.PendingNote = "BEFORE THE DOOR";
        // The second write to the same slot, with a note pending, is what produces the single
        // backup asserted below, carrying that note.
        book.Write('K', SaveBook.Finish(save, 'K'));

        // With more save slots on, saves go in a "more" subfolder and the slot letter becomes a
        // lower-case file name.
        Assert.Equal(Path.Combine(_dir, "more", "k.json"), book.PathOf('K'));
        Assert.Contains(book.SaveSlots(), s => s == 'Z');
        Assert.Equal("BEFORE THE DOOR", Assert.Single(book.Backups('K')).Note);
        // Autosaves use digit slots; the first free is '1', and after writing it the next is '2'.
        Assert.Equal('1', book.NextAutosave());
        book.Write('1', save);
        Assert.Equal('2', book.NextAutosave());
        Assert.Contains(book.LoadEntries(), e => e.Slot == '1');
    }

    [Fact]
    public void Autosaves_are_written_on_an_area_change_and_once_before_a_fight()
    {
        Enter();
        var settings = new ClientSettings { Autosaves = 3 };
        var book = new SaveBook(settings, _dir);
        _player.Saves = book;
        book.Register(_player.Qol);
        var autosave = new Autosave(settings);

        // Autosave is registered against the player's quality-of-life settings so the kind of each
        // save is recorded in its file under qol.saves.kind.
        autosave.Prompt(_player, _game);            // the first prompt of a game writes nothing
        Assert.Empty(book.Autosaves());
        _game.Vm.SetCurrentScript(1, 1);            // the party has moved to another area
        autosave.Prompt(_player, _game);
        // The area save is dated back a minute so the fight save written just after it has a later
        // time despite coarse file timestamps.
        File.SetLastWriteTimeUtc(book.PathOf('1')!, DateTime.UtcNow.AddMinutes(-1)); // file times are coarse
        autosave.FightStarting();
        // The second call in a row adds nothing: the list below has exactly one fight save.
        autosave.FightStarting();

        // The expected order puts the fight save, written later, ahead of the backdated area save.
        Assert.Equal(["auto-fight", "auto-area"], book.Autosaves().Select(e =>
            System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(e.Path))!["qol"]!["saves"]!["kind"]!.GetValue<string>()));
    }

    [Fact]
    public void Controls_rebind_a_key_and_a_pad_button_name_the_conflict_and_reset_to_defaults()
    {
        // With Input set, each SaveBindings call on the host serialises these bindings, which is
        // what the assertions on SavedBindings read back.
        _host.Input = _input;
        string? word = "POOL";
        // The word setting reads and writes the local variable, so the screen can be built without
        // a real settings file.
        _host.Push(new ControlsScreen(SetupScreen.Font, _host, word: new WordSetting(() => word, w => word = w)));

        Press(Keys.Enter);                         // STEP FORWARD waits for a key
        Press(Keys.W);
        Assert.Equal("W", _input.Bindings.Keys(GameAction.Forward)[0]);
        Press(Keys.Enter);
        Press(Keys.None, Buttons.Y);               // Y is AREA MAP's button too: allowed, and said
        Assert.Equal("Y", _input.Bindings.Buttons(GameAction.Forward)[0]);
        Assert.Contains(GameAction.AreaMap, BindingConflicts.With(_input.Bindings, GameAction.Forward, InputDevice.Gamepad, "Y"));
        // The saved JSON still has W after the pad change, showing the bindings are saved again
        // after each rebinding.
        Assert.Equal("W", InputBindings.FromJson(_host.SavedBindings!).Keys(GameAction.Forward)[0]);

        Press(Keys.Up, Keys.Up, Keys.Up, Keys.Enter); // up from the first row wraps to QUIT, BACK, RESET
        // Reset restores the default forward key, "Up", both live and in the saved bindings.
        Assert.Equal("Up", _input.Bindings.Keys(GameAction.Forward)[0]);
        Assert.Equal("Up", InputBindings.FromJson(_host.SavedBindings!).Keys(GameAction.Forward)[0]);
    }

    [Fact]
    public void An_option_changed_on_the_options_screen_is_saved_and_takes_effect()
    {
        var settings = new ClientSettings();
        FrameScaling? applied = null;
        var saved = 0;
        // The hooks record the scaling the screen applies and count saves, so the test sees both
        // the side effect and exactly one save.
        var groups = OptionGroups.Build(settings, new OptionHooks { Scaling = m => applied = m, Saved = () => saved++ });
        _host.Push(new OptionsScreen(SetupScreen.Font, _host, groups));

        Press(Enumerable.Repeat(Keys.Down, 7).ToArray()); // past GENERAL's seven (no updater, no UPDATE NOW) to DISPLAY's SCALING
        Press(Keys.Enter);

        Assert.NotNull(applied);
        Assert.Equal(applied, settings.ScalingChoice);
        Assert.Equal(1, saved);
        // A JSON round trip of the settings keeps the chosen scaling, so the choice survives a
        // restart.
        Assert.Equal(applied, ClientSettings.FromJson(settings.ToJson()).ScalingChoice);
    }

    [Fact]
    public void The_sound_devices_play_a_cue_each_in_their_own_voice_and_mute_silences_them()
    {
        // The module's own sound documents: audio/dos/pcsound.json and audio/amiga/sound.json.
        var content = PorModule.Open(Module());
        var sound = content.Sound()!;

        // Renders a quarter second (SampleRate / 4 samples) after a Step cue on the chosen device
        // and chip.
        float[] Heard(PcSoundDevice device, TandyChip chip)
        {
            var player = sound.Player(device, ClientAudio.SampleRate, chip);
            player.Cue(SoundCue.Step);
            var samples = new float[ClientAudio.SampleRate / 4];
            player.Render(samples);
            return samples;
        }
        var speaker = Heard(PcSoundDevice.Pc, TandyChip.Original);
        var tandy = Heard(PcSoundDevice.Tandy, TandyChip.Original);
        Assert.Contains(speaker, s => s != 0);
        Assert.Contains(tandy, s => s != 0);
        // Both devices must make sound, and their sample buffers must differ.
        Assert.NotEqual(speaker, tandy);
        // The Amiga player renders stereo into two buffers; only the left one is checked for
        // sound.
        var amiga = new AmigaMusic(content.AmigaSound()!, ClientAudio.SampleRate);
        Assert.True(amiga.HasEffects);
        amiga.PlayEffect(SoundCue.Step);
        float[] left = new float[ClientAudio.SampleRate / 4], right = new float[left.Length];
        amiga.Render(left, right);
        Assert.Contains(left, s => s != 0);

        var settings = new ClientSettings { Sound = "tandy-early" };
        List<ClientSoundDevice?> set = [];
        // Each device the row selects is reported through set.Add, so the list records every
        // change in order.
        var row = new SoundSetting(settings, set.Add);
        row.ToggleMute();
        row.ToggleMute();
        // Muting reports null, and unmuting brings back the device named in the settings.
        Assert.Equal([null, ClientSoundDevice.TandyEarly], set);
        Assert.Equal("SOUND: TANDY-EARLY", row.Row);
    }

    [Fact]
    public void The_amiga_art_brings_its_frame_and_title_and_dos_art_drops_them()
    {
        var content = PorModule.Open(Module());
        var palette = new ScreenPalette();
        // The Amiga choice is made at construction; Set switches it later on the same object.
        var art = new ClientArt(content, PorViewArt.Load(content), palette, PorArtChoice.Amiga);

        Assert.NotNull(art.Frame);
        Assert.Equal("amiga", art.Title()?.Variant);
        // Draws a small window into the shared 320×200 frame using the Amiga frame pieces.
        art.Frame!.Window(_frame, 1, 1, 3, 2);
        Assert.True(_frame[8, 0] >= 16);        // the top edge, drawn in the frame's own colours

        art.Set(PorArtChoice.Dos);
        Assert.Null(art.Frame);
        Assert.Null(art.Title());
    }

    [Fact]
    public void The_automap_exports_its_png_and_teleports_the_party_in_debug()
    {
        Enter();
        var settings = new ClientSettings { Automap = true, DebugTools = true, AutomapExportFolder = _dir };
        // The session records seen squares in its State; the last argument is a callback the test
        // leaves empty.
        var session = new AutomapSession(settings, _player.Qol, () => { });
        session.Attach(_game);
        var debug = new DebugSession(settings, _runner, () => _game, () => _player.FightView, () => { });
        // The explore screen sits under the automap so the automap has a live game view beneath
        // it.
        _host.Push(new ExploreScreen(_game, _player, _runner, _host));
        // Marks one square of map 1 as seen, giving the export of that map something to draw.
        session.State.Record(session.MapOf(_game, 1), 1, 1, 0, true);   // the cellar, map 1, seen once
        _host.Push(new AutomapScreen(session, _game, _game.Art.Font, _host) { Debug = debug });

        // V exports the map shown, the party's area, as a file named map-00-….png in the export
        // folder.
        Press(Keys.V);
        Assert.Single(Directory.GetFiles(_dir, "map-00-*.png"));
        Press(Keys.End, Keys.V, Keys.Home);         // the next map, the cellar, exported; back to the party's
        Assert.Single(Directory.GetFiles(_dir, "map-01-*.png"));
        // With debug tools on, T teleports the party to the automap's cursor after it has moved
        // one square left.
        Press(Keys.Left, Keys.T);
        Assert.Equal((14, 1), (_game.Memory.Position.X, _game.Memory.Position.Y));
    }

    [Fact]
    public void Holding_the_controls_button_opens_the_quick_menu_and_it_opens_the_journal()
    {
        Enter();
        var explore = new ExploreScreen(_game, _player, _runner, _host)
        {
            Journal = () => new JournalScreen(_game.Art.Font, _host, _player.Journal),
        };
        _host.Push(explore);
        // The explore screen is drawn once before the button is held.
        explore.Draw(_frame, _input);
        var back = new GamePadState(default, default, new GamePadButtons(Buttons.Back), default);
        // Back is held across updates half a second apart, at most four times (two seconds),
        // stopping as soon as another screen is on top.
        for (var held = 0; held < 4 && _host.Top == explore; held++)
        {
            _input.Update(new KeyboardState(), back, default, _now += TimeSpan.FromSeconds(0.5), _ => null);
            _host.Top.Update(_input);
        }
        Assert.IsType<QuickMenuScreen>(_host.Top);
        // A frame with nothing held releases Back before the menu reads any input.
        _input.Update(new KeyboardState(), default, default, _now += TimeSpan.FromSeconds(1), _ => null);

        Press(Keys.Enter);                          // the first entry that opens: JOURNAL

        Assert.IsType<JournalScreen>(_host.Top);
    }

    [Fact]
    public void The_party_page_opens_on_its_key_while_the_party_hud_is_on()
    {
        Enter();
        var settings = new ClientSettings { PartyHud = true };
        _host.Push(new ExploreScreen(_game, _player, _runner, _host)
        {
            Info = new InfoPanels(_game.Art.Font, _host, _player.Resources, () => settings.CombatInfo, () => settings.PartyHud)
                { Fight = _player.FightView, Party = () => _game.Memory.Party! },
        });

        // Tab opens the party page only because PartyHud is on in these settings.
        Press(Keys.Tab);

        Assert.IsType<PartyHudScreen>(_host.Top);
    }

    [Fact]
    public void The_character_manager_checks_a_library_character_and_adds_it_to_the_roster()
    {
        var library = new CharacterLibrary(Path.Combine(_dir, "library"));
        // One fighter is saved to the library; the string after it is passed along with the
        // document to Put.
        library.Put(new CharacterDocument
        {
            Id = "ann", Name = "ANN", Race = "human", Gender = "female", Alignment = "true neutral",
            Abilities = new Abilities { Str = 16, Int = 10, Wis = 11, Dex = 14, Con = 15, Cha = 9 },
            Classes = [new ClassLevel { Class = "fighter", Level = 1 }],
            HitPoints = new HitPoints { Max = 9, Current = 9, Rolled = 9 },
        }, "made");
        var roster = Path.Combine(_dir, "roster");
        var program = PorModule.Open(Module()).Program()!;
        // The rules check reads the module's program to judge the library character against its
        // rules.
        var screen = new CharactersScreen(SetupScreen.Font, _host, library, roster, _dir, new PorRulesCheck(program, null));
        _host.Push(screen);

        Press(Keys.Enter);                          // ANN
        Press(Keys.Down);
        Assert.Equal("CHECK THE RULES", screen.SelectedLabel);
        Press(Keys.Up, Keys.Enter);                 // ADD TO THE PARTY MENU ROSTER
        // Adding to the roster writes the character's name into charlist.txt in the roster folder.
        Assert.Contains("ANN", File.ReadAllText(Path.Combine(roster, "charlist.txt")));
    }

    [Fact]
    public void Party_tools_level_up_a_member_with_the_experience_for_it()
    {
        Enter();
        var ann = _game.Memory.Party!.Members[0];
        // With 5000 experience the member has a level to rise to, which the assertion below
        // confirms before the screen opens.
        ann.SetDWord(TrainingHall.Experience, 5000);
        var training = _player.Resources.Training!;
        Assert.NotEmpty(PartyTools.CanRise(ann, training));
        var settings = new ClientSettings { ToolLevelUp = true };
        // ToolLevelUp must be on for LEVEL UP to be offered on the party tools menu.
        _host.Push(new PartyToolsScreen(SetupScreen.Font, _host, PartyToolsContext.For(_player, settings, new RaceHackStore())));

        Press(Keys.Enter, Keys.Enter);              // LEVEL UP, ANN

        // After levelling, CanRise is empty: no further rise is due at this experience.
        Assert.Empty(PartyTools.CanRise(ann, training));
    }

    [Fact]
    public void Party_tools_go_back_to_their_menu_after_a_spell_is_picked_low_in_the_learn_list()
    {
        Enter();
        var ann = _game.Memory.Party!.Members[0];
        (ann[PartyTools.ClassByte], ann[PartyTools.Levels + 2], ann[PartyTools.Levels + 5]) = (5, 0, 1);  // a level-1 magic-user
        // 2500 experience is enough for a rise, so LEVEL UP opens the spell learn picker for this
        // member.
        ann.SetDWord(TrainingHall.Experience, 2500);
        var settings = new ClientSettings { ToolLevelUp = true };
        var screen = new PartyToolsScreen(SetupScreen.Font, _host, PartyToolsContext.For(_player, settings, new RaceHackStore()));
        _host.Push(screen);

        Press(Keys.Enter, Keys.Enter);              // LEVEL UP, ANN: the learn picker opens
        Assert.True(screen.RowLabels.Count > 2);
        // Picking a spell below the first rows ends the picker and returns to the menu.
        Press(Keys.Down, Keys.Down, Keys.Enter);    // the third spell, back on the two-row menu
        Press(Keys.Enter);                          // LEVEL UP again
        // The next Enter opens LEVEL UP's member list, whose first row names ANN.
        Assert.StartsWith("ANN", screen.RowLabels[0]);
    }

    [Fact]
    public void The_ecl_monitor_sets_a_cell_and_keeps_a_new_watch()
    {
        Enter();
        var settings = new ClientSettings { DebugTools = true };
        var debug = new DebugSession(settings, _runner, () => _game, () => _player.FightView, () => { });
        // The monitor edits the memory of the game reached through the debug session.
        _host.Push(new EclMonitorScreen(debug, SetupScreen.Font, _host));

        Press(Keys.Right, Keys.Enter);              // WATCH
        // Type enters the four hex digits of the watch address.
        Type("4BA0");
        Press(Keys.Enter, Keys.Right, Keys.Enter);  // SET
        Type("C04B");
        Press(Keys.Enter);
        Type("0009");
        // Sets the cell to 9.
        Press(Keys.Enter);

        Assert.Contains((ushort)0x4BA0, debug.Watch);
        Assert.Equal(9, _game.Memory.Read(0xC04B));
    }
}
