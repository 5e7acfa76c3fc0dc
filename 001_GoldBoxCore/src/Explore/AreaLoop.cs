using GoldBox.Core.Doors;
using GoldBox.Core.Ecl;
using GoldBox.Core.Sound;

namespace GoldBox.Core.Explore;

/// <summary>The party-turn loop that drives a field.</summary>
/// <remarks><c>Area_Viewer</c> and <c>Do_Heading</c>: execute one
/// player command, run the area's script, step, redraw.</remarks>
public sealed class AreaLoop
{
    /// <summary>EQUs.DSI cell 28105 — area command pending.</summary>
    public const ushort CancelStep = 28105;

    /// <summary>EQUs.DSI cell 28106 — reachset/recallset bits.</summary>
    public const ushort SearchMode = 28106;

    /// <summary>EQUs.DSI cell 18928 — prev_loc_x.</summary>
    public const ushort PreviousX = 18928;

    /// <summary>EQUs.DSI cell 18929 — prev_loc_y.</summary>
    public const ushort PreviousY = 18929;

    /// <summary>EQUs.DSI cell 18930 — prev_script.</summary>
    public const ushort PreviousScript = 18930;

    /// <summary>EQUs.DSI cell 18918 — view3D_cell, the picture
    /// switch: anything other than 0 makes draw_area draw the
    /// 3-D view whatever view_mode says.</summary>
    public const ushort View3DCell = 18918;

    /// <summary>EQUs.DSI cell 18939 — no_area_map, the per-square
    /// switch that forbids the area map.</summary>
    public const ushort NoAreaMap = 18939;

    /// <summary>EQUs.DSI cell 19199 — menu_animate.</summary>
    public const ushort MenuAnimateCell = 19199;

    private bool _interfaceDrawn;
    private bool _afterCampOrLook;

    public AreaLoop(EclVm vm, TurboPascalRandom rng, IAreaUi ui)
    {
        Vm = vm;
        Rng = rng;
        Ui = ui;
        // The VM's switch_scenes event byte is read at the moment of the switch, through whatever
        // map is installed then, not captured now.
        vm.ScriptSwitchEventByte = _ => EventHere();
    }

    /// <summary>The engine's sound hooks: the step cues Do_Heading
    /// plays.  NoSound until a player wires a mixer.</summary>
    public ISoundSink Sound { get; set; } = NoSound.Instance;

    /// <summary>The true/false memory every door prompt is keyed
    /// on — barred/wizlocked/trapped/locktype.</summary>
    public DoorMenuFlags DoorFlags { get; } = new();

    /// <summary>Every script run the loop made, in order — the
    /// engine's event hooks; pictures and sounds read these.</summary>
    public List<EclRunResult> Runs { get; } = new();

    /// <summary>Whether a script's map is bounded instead of
    /// wrapping off its edges.</summary>
    public Func<int, bool> NoWrapOffMap { get; set; } = s => s == 0 || s == 10;

    /// <summary>The VM being driven.  The loop points its
    /// switch_scenes event byte at the party's square.</summary>
    public EclVm Vm { get; }

    public EclMemory Memory => Vm.Memory;

    /// <summary>Told the count and unit of every clock advance, so
    /// timed effects can run down with it.</summary>
    public System.Action<int, int>? EffectTimeout { get; set; }

    /// <summary>Advances the game clock and reports the tick to
    /// <see cref="EffectTimeout"/>.</summary>
    public void AdvanceClock(int unit, int count)
    {
        // The clock moves first, so a timeout handler already sees the new time; the hook takes
        // count before unit, the reverse of this method's parameters.
        GameClock.Advance(Memory, unit, count);
        EffectTimeout?.Invoke(count, unit);
    }

    public TurboPascalRandom Rng { get; }

    public IAreaUi Ui { get; }

    /// <summary>Set when draw_area redraws the 3-D view while the
    /// interface marker is up.</summary>
    public bool InterfaceMarkerCovered { get; private set; }

    public AreaMap? Map { get; private set; }

    /// <summary>The overland map the party steps on, or null.</summary>
    public OverlandMap? OverlandMap { get; set; }

    /// <summary>The overland column for a view mode, or null when
    /// there is none.</summary>
    public Func<int, int?>? OverlandColumn { get; set; }

    /// <summary>Fetches a map by disk and block id, or null when it
    /// is missing.</summary>
    public Func<int, int, AreaMap?>? MapSource { get; set; }

    /// <summary>Raised whenever a map is installed.</summary>
    public event Action<AreaMap>? MapLoaded;

    /// <summary>Whether the area map is shown beside the 3-D view.</summary>
    public bool ShowAreaMap
    {
        get => Memory.AreaMapShown;
        private set => Memory.AreaMapShown = value;
    }

    /// <summary>The game loop has stopped: a script's STOP, or the
    /// end of the game.</summary>
    public bool Defeated => Vm.ExternalStop || Ended;

    /// <summary>draw_area draws the 3-D view in view mode 1 or
    /// whenever view3D_cell is set.</summary>
    public static bool Draws3D(EclMemory m) =>
        m.ViewMode == 1 || m.Read(View3DCell) != 0;

    public bool InView3D => Map != null && Draws3D(Memory);

    /// <summary>The search toggle, bit 0 of the search cell.</summary>
    public bool SearchOn => (Memory.Read(SearchMode) & 1) != 0;

    /// <summary>Moves the party to another map: Load_Map fetches the
    /// block from the current disk.</summary>
    public void LoadMap(int id)
    {
        // A missing MapSource or a missing block leaves the current map in place and only records
        // a diagnostic.
        AreaMap? next = MapSource?.Invoke(Memory.Disk, id);
        if (next == null)
        {
            Vm.Diagnostics.Add(
                $"LOADFILES: no GEO{Memory.Disk} block {id}");
            return;
        }
        SetMap(next);
    }

    /// <summary>Installs a map and publishes it.</summary>
    public void SetMap(AreaMap map)
    {
        // Bounded is settled before MapLoaded fires, so listeners see the right wrap rule for the
        // new map.
        Map = map;
        UpdateBounded();
        MapLoaded?.Invoke(map);
    }

    /// <summary>Whether the map wraps depends on the current
    /// script.</summary>
    private void UpdateBounded()
    {
        if (Map != null)
        {
            // Recomputed on every install and after every script switch, because the rule follows
            // the running script (by default scripts 0 and 10 are bounded).
            Map.Bounded = NoWrapOffMap(Vm.CurrentScript);
        }
    }

    /// <summary>map_event: the square under the party.</summary>
    public byte EventHere() => (byte)(Map?.Event(Memory.Position.X, Memory.Position.Y) ?? 0);

    /// <summary>Raised at the start of every redraw.</summary>
    public event Action? Redrawn;

    /// <summary>Raised when the view changes without a full redraw:
    /// turns and the area map toggle.</summary>
    public event Action? ViewDrawn;

    /// <summary>Raised when a direction-menu heading sets the
    /// party's facing.</summary>
    public event Action? TravelFacingSet;

    /// <summary>draw_area's redraw: the overland picture, or the
    /// 3-D view with the party's square refreshed.</summary>
    public void Redraw()
    {
        // Raised even when nothing below gets drawn, overland and no-map cases included.
        Redrawn?.Invoke();
        if (Overland.Shown(Memory))
        {
            Overland.Redrawn(Memory);
            return;
        }
        if (Map == null || !Draws3D(Memory)) return;
        // Only set here and only cleared when a command enters the command routine.
        if (InterfaceMarker != null)
        {
            InterfaceMarkerCovered = true;
        }
        // The party's square, after the scripts have moved it: this
        // byte is what the next command's map_event switch reads.
        Memory.Position.EventByte = EventHere();
        // A square without an area map takes the area map down.
        if (Memory.Read(NoAreaMap) != 0) ShowAreaMap = false;
    }

    /// <summary>The overland marker's animation counter.</summary>
    public int MarkerCounter
    {
        get => Memory.MarkerCounter;
        set => Memory.MarkerCounter = value;
    }

    /// <summary>
    /// _interfaceDrawn makes this fire once per command cycle; it is cleared only by
    /// LeaveCommandRoutine.
    /// </summary>
    public bool OverlandInterfacePending =>
        Overland.Commands(Memory) && Memory.PreviousViewMode < 2 && !_interfaceDrawn;

    /// <summary>The marker table's three index→graphic slots.</summary>
    public int[] MarkerSlots { get; } = { 0, 1, 2 };

    /// <summary>Advances the marker counter, resets the marker
    /// table and sets the interface state when the overland
    /// interface is pending.</summary>
    private void EnterCommandRoutine()
    {
        if (!OverlandInterfacePending) return;
        bool full = Overland.Shown(Memory);
        int counter = MarkerCounter;
        // On the world map the marker animates two rotation slots per
        // command, elsewhere one.
        MarkerCounter = (counter + (full ? 2 : 1)) % 6;
        Memory.MarkerFacing = Memory.Position.Facing;
        Memory.MarkerDrawnTwice = full;
        MarkerSlots[0] = 0;
        MarkerSlots[1] = 1;
        MarkerSlots[2] = 2;
        Memory.InterfaceState = 3;
        _interfaceDrawn = true;
        OverlandLayout = true;
        // The marker is drawn from the counter as it stood before
        // this command.
        InterfaceMarker = full ? null
            : new OverlandMarkerDraw(Overland.Position(Memory), counter, Memory.Position.Facing);
        InterfaceMarkerCovered = false;
    }

    /// <summary>The overland layout is up, until another layout is
    /// drawn over it.</summary>
    public bool OverlandLayout { get; private set; }

    /// <summary>The marker piece to draw: the square, the frame,
    /// and the facing.</summary>
    public OverlandMarkerDraw? InterfaceMarker { get; private set; }
    public void OtherLayoutDrawn() { OverlandLayout = false; InterfaceMarker = null; }

    private void LeaveCommandRoutine()
    {
        // The next command compares against this to decide whether the overland interface is
        // pending again.
        Memory.PreviousViewMode = Memory.ViewMode;
        _interfaceDrawn = false;
    }

    /// <summary>draw_interface: reports the interface state, and
    /// states 3 and 4 redraw the area too.</summary>
    public void DrawInterface()
    {
        OverlandLayout = false;
        InterfaceMarker = null;
        byte state = Memory.InterfaceState;
        InterfaceDrawn?.Invoke(state);
        if (state == 3 || state == 4) Redraw();
    }

    /// <summary>Raised with the interface state when the interface
    /// is drawn.</summary>
    public event Action<byte>? InterfaceDrawn;

    /// <summary>The View and Cast menu commands.  A living current
    /// member off the overland map casts nothing here.</summary>
    public void MenuCommand(AreaCommand command)
    {
        // View and Cast neither clear Runs, run scripts, step nor pass through
        // LeaveCommandRoutine.
        if (Ended || (command != AreaCommand.View &&
            command != AreaCommand.Cast)) return;
        Memory.MenuAnimates = false;
        EnterCommandRoutine();
        if (command == AreaCommand.View) Ui.View();
        else if (Overland.Commands(Memory) ||
                 Memory.Party?.Current is not { } current ||
                 current[CreatureField.Status] == 0)
            Ui.Cast();
    }

    /// <summary>load_new_game: the marker table back to
    /// index→graphic 0,1,2.</summary>
    public void ReloadMarkerSlots()
    {
        MarkerSlots[0] = 0;
        MarkerSlots[1] = 1;
        MarkerSlots[2] = 2;
    }

    /// <summary>The icon editor's exit: on any view mode above 1 the
    /// party reloads into marker slot 2.</summary>
    public void IconEditorDone()
    {
        // Only slot 2 changes; slots 0 and 1 keep their graphics.
        if (Memory.ViewMode > 1) MarkerSlots[2] = 0;
    }

    /// <summary>Run one vector in the current area's script,
    /// recording the result; follows script switches within it.</summary>
    public EclRunResult Run(int vector)
    {
        // Both the first run and the run after following the switch are recorded; the caller gets
        // the last one.
        var r = Vm.RunVector(vector);
        Runs.Add(r);
        if (Vm.ScriptChanged)
        {
            r = Vm.FollowScriptChanges();
            Runs.Add(r);
            UpdateBounded();
        }
        return r;
    }

    /// <summary>Do_Heading's switch: one player command, arrow keys
    /// or direction menu.  Turns, the area map and the search toggle
    /// end the turn at once; the rest run the area's scripts and may
    /// step.</summary>
    public void Execute(AreaCommand command)
    {
        if (command == AreaCommand.View || command == AreaCommand.Cast)
        {
            MenuCommand(command);
            return;
        }
        // Cleared before the Ended check, so a command after the end reports no runs.
        Runs.Clear();
        if (Ended) return;
        Memory.MenuAnimates = false;
        Vm.CommandRead();
        // Any cancel left from earlier is dropped; only a script run during this command can set
        // it to 255 or more and swallow the step.
        Memory.Write(CancelStep, 0);
        // The overland takes no area movement commands, an area no
        // direction-menu headings.
        if (Overland.Commands(Memory)
            ? command is AreaCommand.TurnLeft or AreaCommand.TurnRight or AreaCommand.TurnAround
              or AreaCommand.Forward or AreaCommand.Encamp
            : command is AreaCommand.TravelNorth or AreaCommand.TravelEast
              or AreaCommand.TravelSouth or AreaCommand.TravelWest)
            return;

        EnterCommandRoutine();
        // The direction-menu headings set the facing.
        switch (command)
        {
            // Headings are the cardinal facings 0/2/4/6, the only ones AreaMap.Wall accepts.
            case AreaCommand.TravelNorth: Memory.Position.Facing = 0; break;
            case AreaCommand.TravelEast: Memory.Position.Facing = 2; break;
            case AreaCommand.TravelSouth: Memory.Position.Facing = 4; break;
            case AreaCommand.TravelWest: Memory.Position.Facing = 6; break;
        }
        if (command is AreaCommand.TravelNorth or AreaCommand.TravelEast
            or AreaCommand.TravelSouth or AreaCommand.TravelWest)
            TravelFacingSet?.Invoke();

        switch (command)
        {
            // Turns, the area map toggle and search return before LeaveCommandRoutine, so
            // PreviousViewMode stays as it was and _interfaceDrawn stays set until a later command
            // reaches it. Turning around plays no step cue.
            case AreaCommand.TurnLeft:
                Sound.Cue(SoundCue.Step);
                Turn(Facing.Left(Memory.Position.Facing));
                return;
            case AreaCommand.TurnRight:
                Sound.Cue(SoundCue.Step);
                Turn(Facing.Right(Memory.Position.Facing));
                return;
            case AreaCommand.TurnAround:
                Turn(Facing.Back(Memory.Position.Facing));
                return;
            case AreaCommand.AreaMap:
                // Toggles the area map, or reports there is no area
                // map here.
                if (Memory.Read(NoAreaMap) == 0)
                {
                    ShowAreaMap = !ShowAreaMap;
                    ViewDrawn?.Invoke();
                }
                else Ui.Message(AreaMessage.NoAreaMapHere);
                return;
            case AreaCommand.Search:
                // Bit 0 is the search toggle; flipping it leaves the other bits alone.
                Memory.Write(SearchMode,
                    (ushort)(Memory.Read(SearchMode) ^ 1));
                return;
            case AreaCommand.Look:
                // Bit 1 sends this command into LookRun below; Look costs one tick of clock unit 2
                // before that.
                Memory.Write(SearchMode,
                    (ushort)(Memory.Read(SearchMode) | 2));
                AdvanceClock(2, 1);
                break;
            case AreaCommand.Forward:
                ForwardKey();
                break;
        }

        LeaveCommandRoutine();
        // Returning from ENCAMP/LOOK is not a new read.
        if (!_afterCampOrLook) Memory.Write(PreviousScript,
            (ushort)Vm.CurrentScript);
        _afterCampOrLook = false;

        try
        {
            // A STOP already raised skips the run; the finally block below still turns it into
            // Ended.
            if (Vm.ExternalStop)
            {
                if (Vm.ScriptChanged)
                {
                    Runs.Add(Vm.FollowScriptChanges());
                    UpdateBounded();
                }
                return;
            }

            if (command == AreaCommand.Encamp)
            {
                Encamp();
                _afterCampOrLook = true;
                if (Vm.ExternalStop && Vm.ScriptChanged)
                {
                    Runs.Add(Vm.FollowScriptChanges());
                    UpdateBounded();
                }
                return;
            }

            // Any bit above bit 0, in practice Look's bit 1, means a look rather than a move.
            if ((Memory.Read(SearchMode) & ~1) != 0)
            {
                LookRun();
                _afterCampOrLook = true;
                return;
            }

            // One move: script 0, then either one step forward or a
            // bump, then vector 1 on the square reached.
            var first = Vm.RunVector(0);
            // Vector 0 goes through RunVector, not Run, so a script switch here ends the command
            // without a step.
            Runs.Add(first);
            if (Vm.ScriptChanged)
            {
                Runs.Add(Vm.FollowScriptChanges());
                UpdateBounded();
                return;
            }
            // Only a plain return lets the party step.
            if (Defeated || first.Reason != EclStopReason.RanReturn)
                return;

            // Saved for the scripts and to tell below whether the step changed the square.
            Memory.Write(PreviousX, Memory.Position.X);
            Memory.Write(PreviousY, Memory.Position.Y);
            Step();
            Redraw();
            if (Memory.Position.X != Memory.Read(PreviousX) ||
                Memory.Position.Y != Memory.Read(PreviousY))
                Sound.Cue(SoundCue.Step);
            // Check_Special arms the picture and runs vector 1.
            Memory.PictureShown = false;
            // Armed before vector 1 so the square's script can show its picture.
            Memory.PictureArmed = true;
            Run(1);
        }
        finally
        {
            // A STOP becomes Ended and is cleared on the VM; from then on every Execute returns at
            // once.
            if (Vm.ExternalStop)
            {
                Vm.ExternalStop = false;
                Ended = true;
            }
        }
    }

    /// <summary>The game loop has ended after a script's STOP.</summary>
    public bool Ended { get; private set; }

    /// <summary>The script number as the last command read it:
    /// after ENCAMP or LOOK the stored prev_script, otherwise the
    /// current script.</summary>
    public ushort PreviousScriptAtRead =>
        _afterCampOrLook ? Memory.Read(PreviousScript)
                         : (ushort)Vm.CurrentScript;

    /// <summary>ENCAMP: vector 2 runs; when it returned, switched
    /// scripts or stopped, the camp menu follows, and a rest runs
    /// vector 3.  The area redraws afterward.</summary>
    private void Encamp()
    {
        var rest = Vm.RunVector(2);
        Runs.Add(rest);
        // The camp menu follows only these three outcomes; vector 3 runs only when the menu
        // reports a rest.
        if (rest.Reason == EclStopReason.RanReturn ||
            rest.Reason == EclStopReason.NewScript ||
            rest.Reason == EclStopReason.ExternalStop)
        {
            if (Ui.Camp())
                Runs.Add(Vm.RunVector(3));
        }
        Redraw();
    }

    /// <summary>Look_At_Area: runs vector 1 with search mode on,
    /// then restores the search toggle.</summary>
    private void LookRun()
    {
        // Only bit 0 survives, so the look bit is cleared when the run ends.
        ushort keep = (ushort)(Memory.Read(SearchMode) & 1);
        Memory.Write(SearchMode, 1);
        Redraw();
        Run(1);
        Memory.Write(SearchMode, keep);
    }

    /// <summary>Left/Right_Turn: facing changes and the display
    /// redraws (the step sound was the caller's).</summary>
    private void Turn(int facing)
    {
        var pos = Memory.Position;
        pos.Facing = (byte)facing;
        // The wall looked up is on the current square for the new facing; 0 without a map.
        pos.WallAhead = (byte)(Map?.Wall(pos.X, pos.Y, facing) ?? 0);
        ViewDrawn?.Invoke();
    }

    /// <summary>The Forward key: clears cell 28117, and sets it when
    /// something blocks ahead and the square beyond lies off the
    /// map.</summary>
    public void ForwardKey()
    {
        // Cleared on every Forward, and set only when the side is blocked and the next square lies
        // off the 16 x 16 grid.
        Memory.Write(EclVm.EdgeStepCell, 0);
        var pos = Memory.Position;
        if (Map == null || Map.Passage(pos.X, pos.Y, pos.Facing) == DoorBarrier.Passable)
        {
            return;  // nothing blocks ahead.
        }
        // The cast reads a stored 255 as -1.
        int nx = (sbyte)pos.X + Facing.DeltaX(pos.Facing);
        int ny = (sbyte)pos.Y + Facing.DeltaY(pos.Facing);
        if (!AreaMap.InMap(nx, ny)) Memory.Write(EclVm.EdgeStepCell, 1);
    }

    /// <summary>move_player: a pending cancel step swallows the
    /// move; on the overland the overland step runs; in the 3-D
    /// view the party moves through an open side or a door it
    /// opens, and bumps otherwise.</summary>
    public void Step()
    {
        // Only the 3-D view (mode 1) and the overland take steps.
        if (Memory.ViewMode != 1 && !Overland.Commands(Memory)) return;
        // A script's cancel is consumed: it swallows one step, then resets.
        if (Memory.Read(CancelStep) >= 255)
        {
            Memory.Write(CancelStep, 0);
            return;
        }
        if (Overland.Commands(Memory) && OverlandMap != null)
        {
            // Without a column for this view mode the overland step is skipped.
            int? column = OverlandColumn?.Invoke(Memory.ViewMode);
            if (column is { } c &&
                Overland.Step(Memory, OverlandMap, c, AdvanceClock) == OverlandStep.River)
                Ui.Message(AreaMessage.RiverBlocks);
            return;
        }
        if (Overland.Commands(Memory)) return;
        if (Memory.ViewMode != 1) return;
        if (Map == null) return;
        var pos = Memory.Position;
        var barrier = Map.Passage(pos.X, pos.Y, pos.Facing);
        // Only closed and barred doors open the prompt; every other barrier bumps.
        bool advance = barrier == DoorBarrier.Passable ||
            (barrier is DoorBarrier.Closed or DoorBarrier.Barred && DoorMenu(barrier));
        if (advance) Move();
        else Ui.Bump();
    }

    /// <summary>The area's door prompt: tell the area to show it,
    /// run DoorRules against the party, and tell the area what
    /// the prompt did — the area owns the map planes.</summary>
    private bool DoorMenu(DoorBarrier barrier)
    {
        var pos = Memory.Position;
        // With no party, the rules see no members.
        var party = Memory.Party?.Members ?? new List<EclCharacter>();
        var members = party.Select(DoorMember.FromCharacter).ToList();
        var choices = DoorRules.MenuChoices(barrier, members, DoorFlags);
        if (choices.Count == 0)
        {
            // No choice at all: the door is sealed.
            DoorMap.Seal(Map!.Planes, pos.X, pos.Y, pos.Facing);
            return false;
        }
        var chosen = Ui.ChooseDoorAction(barrier, choices);
        // An answer that was not offered counts as a cancel.
        if (chosen is not { } action || !choices.Contains(action))
            return false;    // RETURN/ESC/E: nothing, still closed

        DoorAttempt attempt;
        switch (action)
        {
            case DoorAction.Bash:
                attempt = DoorRules.Bash(barrier, members, Rng, DoorFlags);
                break;
            case DoorAction.Pick:
                attempt = DoorRules.Pick(barrier, members, Rng, DoorFlags);
                break;
            default:
                // Knock's spell decrement lands on the party's copy.
                attempt = DoorRules.Knock(members);
                if (attempt.Opened)
                    party[attempt.Member][DoorMember.SpellSlotsOffset + attempt.KnockSlot] = 0;
                break;
        }
        if (attempt.Opened)
            DoorMap.Open(Map!.Planes, pos.X, pos.Y, pos.Facing);
        return attempt.Opened;
    }

    /// <summary>move_player → calc_redirect's new square with the
    /// 16-wrap, then the wall lookup at the new square for the
    /// facing.</summary>
    public void Move()
    {
        Sound.Cue(SoundCue.Step);
        var pos = Memory.Position;
        int nx = (sbyte)pos.X + Facing.DeltaX(pos.Facing);
        int ny = (sbyte)pos.Y + Facing.DeltaY(pos.Facing);
        // The grid always wraps here, bounded or not: X 15 facing east gives 16, which becomes 0.
        nx = nx < 0 ? 15 : nx > 15 ? 0 : nx;
        ny = ny < 0 ? 15 : ny > 15 ? 0 : ny;
        pos.X = (byte)nx;
        pos.Y = (byte)ny;
        pos.WallAhead = (byte)(Map?.Wall(nx, ny, pos.Facing) ?? 0);
        // Moving off a square forgets its door prompt.
        DoorFlags.Reset();
        pos.EventByte = EventHere();
        // Searching costs more time per step.
        if (SearchOn) AdvanceClock(2, 1);
        else AdvanceClock(1, 1);
    }
}
