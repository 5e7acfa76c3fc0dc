namespace GoldBox.Client.Play;

using GoldBox.Client.Input;
using GoldBox.Client.Screens;
using GoldBox.Data.Por;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using System.Linq;
using System.Collections.Generic;
using GoldBox.Core.Qol;

// Debug tools for the running game, switched on in the settings.
public sealed class DebugSession
{
    private readonly ClientSettings _settings;
    private readonly ScriptRunner _runner;
    private readonly Func<PorGame?> _game;
    private readonly Func<CombatView?> _fight;
    private readonly Action _saved;

    public DebugSession(
        ClientSettings settings, ScriptRunner runner,
        Func<PorGame?> game, Func<CombatView?> fight, Action? saved = null)
    {
        _settings = settings;
        _runner = runner;
        _game = game;
        _fight = fight;
        // Without a callback, watch changes are written through the settings' own Save.
        _saved = saved ?? settings.Save;
    }

    /// <summary>
    /// Read on every call, so switching the setting takes effect without a new session.
    /// </summary>
    public bool On => _settings.DebugTools;

    public PorGame? Game => _game();

    public ScriptRunner Runner => _runner;

    // Idempotent: shows or hides the event labels on the automap.
    public void Apply(bool on) =>
        AutomapRender.EventOverlay = on ? DebugTools.EventLabel : null;

    // Idle while no script runs or the running one waits for the player.
    public bool Idle => !_runner.Busy || _runner.Pending != null;

    // Opens the monitor or weakens the enemies when their keys are pressed;
    // true when the input was used up.
    public bool Hotkey(IScreen top, ActionInput input, IScreenHost host, TextFont font)
    {
        // Off, no font, or the monitor already on top: the key falls through, so a second monitor
        // is never pushed onto the first.
        if (!On || top is EclMonitorScreen || font == null) return false;
        if (input.Pressed(GameAction.DebugMonitor) || input.MiddleClicked)
        {
            host.Push(new EclMonitorScreen(this, font, host));
            return true;
        }
        // From a gamepad this key is left alone while combat info is on. From any other device it
        // works whenever a fight is on and the runner is idle.
        if (input.Pressed(GameAction.DebugEnemiesOneHp) && InFight
            && (input.LastDevice != InputDevice.Gamepad || !_settings.CombatInfo))
        {
            LastNotice = EnemiesToOneHp();
            return true;
        }
        return false;
    }

    public string? LastNotice { get; private set; }

    // Hands over the last notice once.
    public string? TakeNotice()
    {
        string? notice = LastNotice;
        LastNotice = null;
        return notice;
    }

    // True while a fight is on and the runner is idle.
    public bool InFight => _fight()?.Fight != null && Idle;

    // Drops every enemy to one hit point and says how many were touched.
    public string EnemiesToOneHp()
    {
        var fight = _fight()?.Fight;
        // A runner busy with a script that is not waiting for the player counts the same as no
        // fight.
        if (fight == null || !Idle) return "NO FIGHT";
        int n = DebugTools.EnemiesToOneHp(fight.List);
        // Only exactly one gets the singular, so zero reads "0 ENEMIES TO 1 HP".
        return n == 1 ? "1 ENEMY TO 1 HP" : $"{n} ENEMIES TO 1 HP";
    }

    /// <summary>
    /// Stricter than Idle: a script waiting for the player also blocks a teleport.
    /// </summary>
    public static bool CanTeleport(PorGame g, ScriptRunner runner) =>
        !runner.Busy && runner.Pending == null && !g.Loop.Defeated
        && g.Loop.InView3D && !OverlandUi.Shown(g);

    public string Teleport(PorGame g, int x, int y, int facing)
    {
        // An empty string means there is no notice to show.
        if (!On) return "";
        if (!CanTeleport(g, _runner)) return "NO TELEPORT HERE";
        DebugTools.Refusal? refused = null;
        // The refusal is only trusted when the run left no Fault. A fault is logged and reported
        // as a failure, whatever refused holds.
        _runner.Start(() => refused = DebugTools.Teleport(g.Loop, x, y, facing));
        if (_runner.Fault is { } fault)
        {
            Console.Error.WriteLine("teleport: " + fault);
            return "TELEPORT FAILED";
        }
        // A null refusal means the party moved. The notice is "AT 3,7 " followed by the facing's
        // letter.
        return refused == null
            ? $"AT {x},{y} {Facing.Letter(facing)}"
            : "NO TELEPORT HERE";
    }

    /// <summary>
    /// The edited map must be the one loaded; a loop with no map never matches.
    /// </summary>
    public static bool CanSetEvent(PorGame g, ScriptRunner runner, int mapId) =>
        !runner.Busy && runner.Pending == null && g.Loop.Map?.Id == mapId;

    public string SetEvent(PorGame g, int mapId, int x, int y, byte value)
    {
        if (!On || !CanSetEvent(g, _runner, mapId)) return "NOT THIS MAP";
        // The value is shown as two hex digits, e.g. 10 gives "EVENT 4,5 = 0A".
        return DebugTools.SetEvent(g.Loop, x, y, value)
            ? $"EVENT {x},{y} = {value:X2}"
            : "NOT THIS MAP";
    }

    /// <summary>
    /// Saved entries are bare hex with no "0x", e.g. "1A2F" gives 0x1A2F. Unparseable ones are
    /// dropped. An empty saved list stays empty rather than falling back to the defaults.
    /// </summary>
    public IReadOnlyList<ushort> Watch =>
        _settings.DebugWatch is { } saved
            ? saved
                .Select(s => ushort.TryParse(
                    s, System.Globalization.NumberStyles.AllowHexSpecifier,
                    System.Globalization.CultureInfo.InvariantCulture, out var a)
                    ? (ushort?)a : null)
                .Where(a => a != null).Select(a => a!.Value).ToArray()
            : EclMonitor.DefaultWatch;

    // Flips one watch row and keeps it across starts. The set becomes the
    // saved one the first time it is touched, so the defaults stay defaults
    // until then.
    public void ToggleWatch(ushort address)
    {
        var set = Watch.ToList();
        // Remove fails when the address is absent, and then it is added.
        if (!set.Remove(address)) set.Add(address);
        // Written as four hex digits, e.g. 0x1A becomes "001A", which Watch parses back.
        _settings.DebugWatch = set.Select(
            a => a.ToString("X4", System.Globalization.CultureInfo.InvariantCulture)).ToList();
        _saved();
    }
}
