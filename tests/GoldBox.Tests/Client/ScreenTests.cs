/*
 * Drives client screens the way a player would and checks what they draw. Each test pushes screens
 * onto a test host, draws the top one into a 320 by 200 indexed frame and reads pixel colours back
 * in 8 by 8 text cells. Press feeds one key through the default bindings to whichever screen is on
 * top, so what sits on the host afterwards shows where control went. The temporary folder gives
 * the folder-picking screens real directories to browse.
 */
using GoldBox.Client;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Client.Screens;
using GoldBox.Core.Explore;
using GoldBox.Data.Dax;
using GoldBox.Data.Por;
using Microsoft.Xna.Framework.Input;

namespace GoldBox.Tests.Client;

/// <summary>Screens drawn into a frame and driven with the default bindings, as a new player would.</summary>
public sealed class ScreenTests : IDisposable
{
    /// <summary>
    /// Each test gets its own folder, removed with everything in it by Dispose.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("goldbox-screens-").FullName;
    readonly TestHost _host = new();
    readonly ActionInput _input = new(InputBindings.Defaults());
    readonly IndexedFrame _frame = new(320, 200);
    /// <summary>
    /// The clock handed to the input; every update in Press moves it on by a second, so each key
    /// state arrives at a later time.
    /// </summary>
    TimeSpan _now;

    public void Dispose() => Directory.Delete(_dir, recursive: true);


    /// <summary>One key down and up again, the screen on top reading the frame it went down in.</summary>
    void Press(Keys key)
    {
        // The key goes down and the top screen reads that state before the key is released, so a
        // second Press of the same key starts again from a released key.
        _input.Update(new KeyboardState(key), default, default, _now += TimeSpan.FromSeconds(1), _ => null);
        _host.Top.Update(_input);
        _input.Update(new KeyboardState(), default, default, _now += TimeSpan.FromSeconds(1), _ => null);
    }

    /// <summary>Whether any pixel of the cell holds the colour.</summary>
    bool CellHas(int col, int row, byte colour)
    {
        // Cell (col, row) covers the 8 by 8 pixels from (col*8, row*8); cell (2,1), for example,
        // spans x 16 to 23 and y 8 to 15.
        for (var y = row * 8; y < row * 8 + 8; y++)
            for (var x = col * 8; x < col * 8 + 8; x++)
                if (_frame[x, y] == colour) return true;
        return false;
    }

    [Fact]
    public void Every_action_the_screens_read_has_a_default_key_and_pad_button()
    {
        var defaults = InputBindings.Defaults();
        Assert.All(Enum.GetValues<GameAction>(), a =>
        {
            // Both lists must be non-empty for every action, so a keyboard-only or pad-only player
            // can reach each one.
            Assert.NotEmpty(defaults.Keys(a));
            Assert.NotEmpty(defaults.Buttons(a));
        });
    }

    [Fact]
    public void The_setup_screen_opens_the_folder_picker_on_confirm()
    {
        var setup = new SetupScreen(_host, "FOLDER NOT SET", _dir, _ => { });
        _host.Push(setup);
        setup.Draw(_frame, _input);
        Assert.True(CellHas(2, 1, 15)); // the heading
        Assert.True(CellHas(1, 18, 14)); // the cursor on the first choice

        Press(Keys.Enter);
        Assert.IsType<FolderPickerScreen>(_host.Top);
    }

    [Fact]
    public void The_folder_picker_moves_refuses_a_folder_without_the_game_and_picks_one_with_it()
    {
        var game = Directory.CreateDirectory(Path.Combine(_dir, "game")).FullName;
        File.WriteAllText(Path.Combine(game, "START.EXE"), "");
        File.WriteAllText(Path.Combine(game, "GAME.OVR"), "");
        var plain = Directory.CreateDirectory(Path.Combine(_dir, "plain")).FullName;
        string? picked = null;
        // The refuse callback returns null to accept a folder or a message to turn it down; only
        // the game folder holds the two files written above.
        var picker = new FolderPickerScreen(SetupScreen.Font, _host, _dir, d => picked = d, "GAME FOLDER", null, "maps",
            writable: false, newFolder: false, refuse: d => SetupScreen.LooksLikeGame(d) ? null : "NOT THE GAME");
        _host.Push(new SetupScreen(_host, "", _dir, _ => { }));
        _host.Push(picker);

        // USE, UP, GAME/, PLAIN/: three steps down reach PLAIN, whose row gets the cursor.
        for (var i = 0; i < 3; i++) Press(Keys.Down);
        picker.Draw(_frame, _input);
        // The list starts on row 4, so the entry three steps down, PLAIN, is on row 7.
        Assert.True(CellHas(1, 4 + 3, 14));
        Press(Keys.Right);
        Assert.Equal(plain, picker.Browser.Current);

        Press(Keys.Enter); // USE THIS FOLDER
        // A refused folder calls nothing back and leaves the picker on top.
        Assert.Null(picked);
        Assert.Same(picker, _host.Top);

        Press(Keys.Left); // back up, the cursor on PLAIN; one up is GAME
        Press(Keys.Up);
        Press(Keys.Right);
        Press(Keys.Enter);
        Assert.Equal(game, picked);
        // Accepting the game folder closes the picker and uncovers the setup screen under it.
        Assert.IsType<SetupScreen>(_host.Top);
    }

    [Fact]
    public void The_intro_draws_its_credits_and_a_key_ends_it()
    {
        var intro = new IntroScreen(null, 0, null, 0, SetupScreen.Font, n => n == 0 ? "HELLO" : null, _host);
        Assert.False(intro.Empty);
        _host.Push(new SetupScreen(_host, "", _dir, _ => { }));
        _host.Push(intro);

        intro.Draw(_frame, _input);
        var first = GoldBox.Core.Game.Intro.CreditLines[0];
        Assert.True(CellHas(first.Column, first.Row, first.Colour));

        Press(Keys.Space);
        Assert.IsType<SetupScreen>(_host.Top);
    }

    [Fact]
    public void The_journal_lists_its_entries_and_closes_on_its_key()
    {
        var journal = new JournalLog();
        journal.Reset([new JournalEntry(JournalKind.Entry, 19, new JournalPlace(3, 1, 4, 5, 2, 0, 1, 4, 9, 30))]);
        var screen = new JournalScreen(SetupScreen.Font, _host, journal);
        _host.Push(new SetupScreen(_host, "", _dir, _ => { }));
        _host.Push(screen);

        screen.Draw(_frame, _input);
        Assert.True(CellHas(2, 4, 10)); // "19"
        Assert.True(CellHas(26, 4, 11)); // "DAY 35 09:30"

        Press(Keys.F2);
        Assert.IsType<SetupScreen>(_host.Top);
    }

    [Fact]
    public void The_fight_menu_draws_an_empty_word_as_a_gap()
    {
        using var runner = new ScriptRunner();
        runner.Start(() => runner.Ask(new ChoiceRequest(null, ["SLOWER", "", "EXIT"], false)));
        var fight = new CombatScreen(new CombatView(), new CombatArt(), SetupScreen.Font, runner, new CombatText(), _ => "");

        fight.Draw(_frame, _input);
        Assert.True(CellHas(8, 24, 15)); // EXIT's E, one column past the empty word
    }

    [Fact]
    public void The_amiga_intro_paints_its_page_on_its_own_colours_and_a_key_ends_it_after_the_closing_fade()
    {
        // An 8 by 2 picture filled with colour 3, with 32 three-byte palette entries.
        var page = new PorArtImage("amiga", [DaxPicture.Create(8, 2, 0, 0, [[.. Enumerable.Repeat((byte)3, 16)]])], new byte[32 * 3]);
        var palette = new ScreenPalette();
        var done = false;
        var intro = new AmigaIntroScreen([page, page], palette, _host) { Done = () => done = true };
        _host.Push(new SetupScreen(_host, "", _dir, _ => { }));
        _host.Push(intro);

        intro.Draw(_frame, _input);
        // The drawn colour is above 3, so the page is shown through its own palette slots, and
        // both far corners of the picture agree.
        Assert.True(_frame[0, 0] > 3 && _frame[0, 0] == _frame[7, 1]);

        Press(Keys.Space);
        var until = DateTime.UtcNow.AddSeconds(10);
        // Polls for up to ten seconds of real time, pressing no key every 100 ms so the screen
        // keeps updating through the fade until Done is called.
        while (!done && DateTime.UtcNow < until) { Thread.Sleep(100); Press(Keys.None); }
        Assert.True(done);
        Assert.IsType<SetupScreen>(_host.Top);
    }
}
