using System.Runtime.CompilerServices;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Client.Screens;
using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Explore;
using GoldBox.Data.Por;
using GoldBox.Data.Module.Por;
using Microsoft.Xna.Framework.Input;
using S = GoldBox.Tests.Client.SampleScripts;

namespace GoldBox.Tests.Client;

/// <summary>
/// The play jobs on the sample module, joined as the client's Program joins them: a game on
/// the script runner, the client player as its host, and the explore screen driven with the
/// default keys.
/// </summary>
public sealed partial class PlayJobsTests : IDisposable
{
    readonly Host _host = new();
    readonly ActionInput _input = new(InputBindings.Defaults()) { SkipPauses = true };
    readonly IndexedFrame _frame = new(320, 200);
    readonly ScriptRunner _runner = new() { AnimationSpeed = AnimationSpeed.Instant };
    TimeSpan _now;
    PorGame _game = null!;
    ClientPlayer _player = null!;
    ExploreScreen _screen = null!;

    public void Dispose() => _runner.Dispose();

    sealed class Host : IScreenHost
    {
        public readonly Stack<IScreen> Screens = new();
        public IScreen Top => Screens.Peek();
        public void Push(IScreen screen) => Screens.Push(screen);
        public void Pop() => Screens.Pop();
        public void Replace(IScreen screen) { Screens.Clear(); Screens.Push(screen); }
        public void Quit() { }
        public void SaveBindings() { }
    }

    /// <summary>The sample module beside the tests, rewritten first when GOLDBOX_WRITE_SAMPLE is set.</summary>
    static string Module([CallerFilePath] string here = "")
    {
        var root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "data", "sample-module"));
        if (Environment.GetEnvironmentVariable("GOLDBOX_WRITE_SAMPLE") == "1") S.Write(root, 1);
        return root;
    }

    /// <summary>Enters area 0 at the new-game square facing west, as <c>--area 0 --at 15,1,6</c> does.</summary>
    void Enter(int x = S.StartX, int facing = 6, EclParty? party = null)
    {
        var content = PorModule.Open(Module());
        var art = PorViewArt.Load(content);
        _player = new ClientPlayer(_runner, () => _game.Memory) { Resources = ClientResources.Load(content), Game = () => _game };
        _player.InstallPaging();
        _runner.Answered = _player.MenuEnded;
        _runner.Asking = _player.MenuAsked;
        var who = new PorPlayer(_player, _player, _player, _player, _player.Chooser, true, null, _player.Qol);
        _runner.Start(() => _game = PorGame.Enter(content, art, 0, x, S.Row, facing, who, 1, g =>
        {
            _game = g;
            g.Memory.Party = party;
            g.Memory.Write(EclProfiles.Por13.Cells.PartySize, (ushort)(party?.Members.Count ?? 0));
        }));
        Assert.Null(_runner.Fault);
        _screen = new ExploreScreen(_game, _player, _runner, _host);
        _host.Push(_screen);
        _screen.Draw(_frame, _input);
    }

    /// <summary>One key down and up again, read by the screen on top, which then draws.</summary>
    void Press(Keys key)
    {
        _input.Update(new KeyboardState(key), default, default, _now += TimeSpan.FromSeconds(1), _ => null);
        _host.Top.Update(_input);
        _input.Update(new KeyboardState(), default, default, _now += TimeSpan.FromSeconds(1), _ => null);
        _host.Top.Update(_input);
        _host.Top.Draw(_frame, _input);
    }

    [Fact]
    public void Explore_steps_turns_and_bumps_a_wall()
    {
        Enter();
        var pos = _game.Memory.Position;
        Assert.Equal(0, _game.Loop.Map?.Id);

        Press(Keys.Right);                                  // west to north
        Assert.Equal(0, pos.Facing);
        Press(Keys.Up);                                     // a wall: no step
        Assert.Equal((S.StartX, S.Row), (pos.X, pos.Y));
        Press(Keys.Left);
        Press(Keys.Up);                                     // west onto the print square
        Assert.Equal((S.PrintX, S.Row), (pos.X, pos.Y));
    }
}
