using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace GoldBox.Client.Input;

/// <summary>
/// One source of input for the game.  The game reads what this
/// says; what produces it — the keyboard, a gamepad, recorded
/// input to come — is the source's own business.
///
/// It knows <i>what</i> was asked for, not why.  It knows nothing
/// of screens, walls, or the cursor; callers translate a click's
/// screen position into the frame's coordinates first.
/// </summary>
public sealed class ActionInput
{
    public static readonly TimeSpan RepeatDelay = TimeSpan.FromMilliseconds(400);
    public static readonly TimeSpan RepeatInterval = TimeSpan.FromMilliseconds(180);

    /// <summary>The actions that repeat while their key or button stays down.</summary>
    private static readonly GameAction[] Repeating =
    [
        GameAction.Forward,
        GameAction.TurnLeft,
        GameAction.TurnRight,
        GameAction.TurnAround,
        GameAction.MenuUp,
        GameAction.MenuDown,
        GameAction.MenuLeft,
        GameAction.MenuRight,
        GameAction.StepUpLeft,
        GameAction.StepUpRight,
        GameAction.StepDownLeft,
        GameAction.StepDownRight,
    ];

    /// <summary>
    /// Enum order decides which controls button names the hold, and which pad button becomes new
    /// input, when several are down at once.
    /// </summary>
    private static readonly Buttons[] AllButtons = Enum.GetValues<Buttons>();

    private KeyboardState _prevKeys;
    private GamePadState _prevPad;
    private MouseState _prevMouse;
    private bool _mouseSeen;
    private readonly HashSet<GameAction> _pressed = new();
    private readonly Dictionary<GameAction, TimeSpan> _heldSince = new();
    private readonly Dictionary<GameAction, TimeSpan> _nextRepeat = new();
    private readonly List<ScreenClick> _clicks = new();
    private (InputDevice Source, string Name)? _newInput;
    private bool _newShifted;
    private bool _newShiftHeld;

    /// <summary>
    /// The fight keys of the Amiga layout.  They replace the binding's keys
    /// for these actions, or are added to them when
    /// <see cref="AmigaAltKeys"/> is on.
    /// </summary>
    public static readonly IReadOnlyDictionary<GameAction, string[]> AmigaFightKeys = new Dictionary<GameAction, string[]>
    {
        [GameAction.FightQuickMagic] = ["OemSemicolon", "F8"],
        [GameAction.FightAllQuick] = ["F6"],
    };

    /// <summary>
    /// The member-switch keys of the Amiga layout, added to the binding's keys
    /// for these actions.
    /// </summary>
    public static readonly IReadOnlyDictionary<GameAction, string[]> AmigaMemberKeys = new Dictionary<GameAction, string[]>
    {
        [GameAction.PreviousMember] = ["LeftShift"],
        [GameAction.NextMember] = ["LeftAlt"],
    };

    private readonly TapHold _controlsPad;
    private string? _controlsButton;
    private int? _padSlot;
    private bool _padSwitched;
    private bool _controlsIgnored;

    /// <summary>
    /// Whether the Amiga keys are in use.  Unset follows the Amiga view.
    /// </summary>
    public bool? AmigaKeys { get; set; }
    
    /// <summary>
    /// Read each time, so toggling the view changes the keys without this being set.
    /// </summary>
    private bool UseAmigaKeys => AmigaKeys ?? Play.AmigaView.On;

    /// <summary>
    /// Whether the Amiga fight keys are taken alongside the binding's keys
    /// rather than in place of them.
    /// </summary>
    public bool AmigaAltKeys { get; set; }

    /// <summary>
    /// The keys currently bound to <paramref name="a"/> — the binding, widened
    /// when the Amiga keys are in use.  Anything that must agree with
    /// input about keys (the on-screen key hints) asks here.
    /// </summary>
    public IReadOnlyList<string> KeysOf(GameAction a) => KeysOf(Bindings, a, UseAmigaKeys, AmigaAltKeys);

    private static IReadOnlyList<string> KeysOf(InputBindings bindings, GameAction a, bool amiga, bool altToo)
    {
        // The Amiga fight keys replace the binding's keys unless AmigaAltKeys is on; the member
        // keys are always added.
        if (amiga && AmigaFightKeys.TryGetValue(a, out string[]? extra))
        {
            return altToo ? bindings.Keys(a).Concat(extra).ToArray() : extra;
        }
        return amiga && AmigaMemberKeys.TryGetValue(a, out extra)
            ? bindings.Keys(a).Concat(extra).ToArray()
            : bindings.Keys(a);
    }

    public ActionInput(InputBindings bindings)
    {
        Bindings = bindings;
        _controlsPad = new TapHold();
    }

    /// <summary>
    /// Keys bound to actions, and which one each is.  Swap it out to
    /// try another layout; contexts that ask for the same action
    /// follow without being told anything changed.
    /// </summary>
    public InputBindings Bindings { get; set; }

    /// <summary>
    /// The device that most recently asked for something, so the
    /// labels drawn can name bindings that are still
    /// true.  Unchanged when neither asks.
    /// </summary>
    public InputDevice LastDevice { get; private set; }

    /// <summary>
    /// Where the mouse is, in the frame <see cref="Update"/> was told to convert
    /// to; <c>null</c> when the position it reports is outside the frame.
    /// </summary>
    public Point? MousePosition { get; private set; }

    /// <summary>
    /// The middle button went down since the last frame.
    /// </summary>
    public bool MiddleClicked { get; private set; }

    /// <summary>
    /// How far the wheel turned since the last frame, in notches; +1 is one
    /// turn up (away from the user).  Zero until the mouse has been seen once,
    /// so connecting a mouse does not swing whatever happened to be
    /// under the cursor then.
    /// </summary>
    public int WheelSteps { get; private set; }

    /// <summary>
    /// The clicks that went down this frame, in the coordinates <see cref="Update"/>
    /// was handed.
    /// </summary>
    public IReadOnlyList<ScreenClick> Clicks => _clicks;

    /// <summary>
    /// The first key or button that went down this frame, by name.  So a screen
    /// can take its own input without the binding changing.
    /// </summary>
    public (InputDevice Source, string Name)? NewInput => _newInput;

    /// <summary>
    /// Whether the key that came through <see cref="NewInput"/> is upper case —
    /// Shift held or Caps Lock on, but not both.
    /// </summary>
    public bool NewShifted => _newShifted;

    /// <summary>
    /// Whether Shift is down while the key came through, as against Caps
    /// Lock making it.
    /// </summary>
    public bool NewShiftHeld => _newShiftHeld;

    public bool Pressed(GameAction a) => _pressed.Contains(a);

    /// <summary>
    /// The controls button has been held down for a while.  Level while it is.
    /// </summary>
    public bool ControlsHeld => _controlsPad.LongPress;

    /// <summary>
    /// Takes the instant after the hold counts as one: comes once, and then
    /// waits for the press to end.  A hold screen would otherwise show the same
    /// screen in succession for as long as the button stays down.
    /// </summary>
    public bool TakeControlsHold() => _controlsPad.Take();

    /// <summary>
    /// The action is being asked for right now — the first frame and every
    /// frame after it while it stays down.
    /// </summary>
    public bool Held(GameAction a) => _heldSince.ContainsKey(a);

    /// <summary>
    /// Gives the source an action it did not read from anything — one somebody
    /// did with the mouse.
    /// </summary>
    public void Inject(GameAction a)
    {
        // Lasts until the next Update clears it, and is never kept for a later read.
        _pressed.Add(a);
        _injected = true;
        LastDevice = InputDevice.Mouse;
    }

    /// <summary>The joystick to read, by the name it reports.</summary>
    public string? PadName { get; set; }
    
    /// <summary>
    /// Reads a frame whose gamepad came from <paramref name="padSlot"/>.  When
    /// the slot changes, the new pad's state is taken as the previous one, so
    /// buttons already down on it are not read as presses.
    /// </summary>
    public void Update(
        KeyboardState keys,
        GamePadState pad,
        int? padSlot,
        MouseState mouse,
        TimeSpan now,
        Func<Point, Point?> toFrame)
    {
        // A new slot takes its current state as the previous one, so buttons already down there
        // give no press edges. The flag lasts only for the inner Update.
        if (padSlot != _padSlot)
        {
            _prevPad = pad;
            _padSlot = padSlot;
            _padSwitched = true;
        }
        Update(keys, pad, mouse, now, toFrame);
        _padSwitched = false;
    }

    /// <param name="keys">The keyboard state to read. Injected so recorded
    /// input can be played back through the same code.</param>
    public void Update(
        KeyboardState keys,
        GamePadState pad,
        MouseState mouse,
        TimeSpan now,
        Func<Point, Point?> toFrame)
    {
        _pressed.Clear();
        _clicks.Clear();
        _newInput = null;
        _injected = false;
        WheelSteps = 0;

        foreach (var k in keys.GetPressedKeys())
        {
            if (_prevKeys.IsKeyUp(k) && !IsModifier(k))
            {
                LastDevice = InputDevice.Keyboard;
                // The first new key names the input, except that a Shift picked up first gives way
                // to a later non-Shift key in the same frame. Shift is outside IsModifier, so
                // Shift+A pressed together must still name A.
                if (_newInput is null || _newInput is { Source: InputDevice.Keyboard, Name: "LeftShift" or "RightShift" } && !IsShift(k))
                {
                    // Ctrl and Alt named, where they are down, so a screen can
                    // tell Ctrl+S from a bare S.
                    _newInput = (InputDevice.Keyboard, Modified(keys, k.ToString()));
                }
            }
        }
        // Shift and Caps Lock cancel each other: either one alone gives upper case, both together
        // give lower case.
        _newShifted = _newInput?.Source == InputDevice.Keyboard && ShiftDown(keys) != keys.CapsLock;
        _newShiftHeld = _newInput?.Source == InputDevice.Keyboard && ShiftDown(keys);

        // What controls button the pad has down this frame, if any.  The first
        // one found names the button; a press of it is not reported as new
        // input here, the hold below decides what it is.

        var padButtons = Bindings.Buttons(GameAction.Controls);
        string? padButton = null;
        if (pad.IsConnected)
        {
            foreach (var b in AllButtons)
            {
                var isControls = padButtons.Contains(b.ToString());
                if (isControls && pad.IsButtonDown(b) && padButton is null)
                {
                    padButton = b.ToString();
                }
                if (pad.IsButtonDown(b) && !_prevPad.IsButtonDown(b))
                {
                    LastDevice = InputDevice.Gamepad;
                    if (!isControls)
                    {
                        // A keyboard key read above stays ahead of any pad button.
                        _newInput ??= (InputDevice.Gamepad, b.ToString());
                    }
                }
            }
        }

        // A button held across the moment the pad was switched is not the hold
        // anything asks for.  Releasing the button ends the ignoring.
        if (_padSwitched && padButton is not null)
        {
            // Set only on the switch frame and kept until no controls button is down, so a button
            // held through the switch never starts a hold.
            _controlsIgnored = true;
        }
        if (padButton is null)
        {
            _controlsIgnored = false;
        }
        else if (_controlsIgnored)
        {
            padButton = null;
        }

        // The name is fixed when a hold begins; another controls button pressed during it does not
        // rename it.
        if (padButton is not null && !_controlsPad.Down)
        {
            _controlsButton = padButton;
        }
        var controlsPad = _controlsPad.Update(padButton is not null, now);

        MousePosition = toFrame(mouse.Position);
        // Sitting in the same place isn't news — it comes every frame the mouse
        // does nothing.  Moving within the frame is; a reading of somewhere
        // outside it is not.
        if (mouse.Position != _prevMouse.Position && MousePosition is not null)
        {
            LastDevice = InputDevice.Mouse;
        }
        // Clicks outside the frame are dropped, but the button state is still recorded below, so a
        // button held while moving into the frame makes no click.
        if (MousePosition is { } m)
        {
            if (mouse.LeftButton == ButtonState.Pressed && _prevMouse.LeftButton == ButtonState.Released)
            {
                _clicks.Add(new(m.X, m.Y, Right: false));
            }
            if (mouse.RightButton == ButtonState.Pressed && _prevMouse.RightButton == ButtonState.Released)
            {
                _clicks.Add(new(m.X, m.Y, Right: true));
            }
        }
        // The wheel turned: a notch is 120 of its units.  Away from the user is
        // up.  A wheel already turning when the mouse appears is not something
        // somebody did.
        var wheel = mouse.ScrollWheelValue - _prevMouse.ScrollWheelValue;
        if (wheel != 0 && MousePosition is not null && _mouseSeen)
        {
            var n = wheel / 120;
            // Integer division truncates toward zero, and a partial notch still counts as one: 240
            // gives 2, 60 gives 1, -300 gives -2.
            WheelSteps = n != 0 ? n : Math.Sign(wheel);
            LastDevice = InputDevice.Mouse;
        }
        // Set after the wheel test, so the first frame's difference against the default state is
        // never reported.
        _mouseSeen = true;
        MiddleClicked = MousePosition is not null
            && mouse.MiddleButton == ButtonState.Pressed
            && _prevMouse.MiddleButton == ButtonState.Released;

        foreach (var a in Enum.GetValues<GameAction>())
        {
            // The controls action's pad button goes through the hold above, so
            // only its keys are read here.
            bool padToo = a != GameAction.Controls;
            // The controls keys still press at once; only the controls pad button waits for the
            // hold.
            bool down = IsDown(a, keys, pad, padToo);
            bool wasDown = IsDown(a, _prevKeys, _prevPad, padToo);

            if (down && !wasDown)
            {
                _pressed.Add(a);
                _heldSince[a] = now;
                _nextRepeat[a] = now + RepeatDelay;
            }
            else if (down && Array.IndexOf(Repeating, a) >= 0 && _nextRepeat.TryGetValue(a, out var next) && now >= next)
            {
                _pressed.Add(a);
                _nextRepeat[a] = now + RepeatInterval;
            }
            else if (!down)
            {
                // Releasing ends both Held and the repeat timing, so the next press starts the
                // delay again.
                _heldSince.Remove(a);
                _nextRepeat.Remove(a);
            }
        }
        // The pad's press of the controls button counts as the action, and the
        // name the screen is told is the button's.
        if (controlsPad)
        {
            _pressed.Add(GameAction.Controls);
            if (_controlsButton is { } controlsButton)
            {
                // The button's name is given only if nothing else named this frame.
                _newInput ??= (InputDevice.Gamepad, controlsButton);
            }
        }

        // Stored last so every edge test in this frame compares with the previous frame.
        _prevKeys = keys;
        _prevPad = pad;
        _prevMouse = mouse;
    }

    /// <summary>
    /// Covers the Ctrl and Alt keys only; the Shift keys sit below LeftControl in Keys and pass as
    /// ordinary keys.
    /// </summary>
    private static bool IsModifier(Keys k) => k is >= Keys.LeftControl and <= Keys.RightAlt;

    private static bool IsShift(Keys k) => k is Keys.LeftShift or Keys.RightShift;

    private static bool ShiftDown(KeyboardState keys) => keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
    private static bool AltDown(KeyboardState keys) => keys.IsKeyDown(Keys.LeftAlt) || keys.IsKeyDown(Keys.RightAlt);
    private static bool CtrlDown(KeyboardState keys) => keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);

    /// <summary>
    /// The name of a key with Ctrl+ and Alt+ for the modifiers that are
    /// down, or the bare name — so NewInput can say Ctrl+S, a
    /// bare S, and Alt+Tab, distinctly.
    /// </summary>
    private static string Modified(KeyboardState keys, string name) =>
        (CtrlDown(keys) ? "Ctrl+" : "") + (AltDown(keys) ? "Alt+" : "") + name;

    /// <summary>
    /// Whether a prefixed key name — a binding may say "Alt+H" to bind one
    /// modifier along with it — is pressed: the prefixes stand for Ctrl and
    /// Alt being down as well.  A bare name is a key with neither held, or
    /// with a modifier of its own among them.
    /// </summary>
    internal static bool KeyDown(KeyboardState keys, string binding)
    {
        bool alt = false, ctrl = false;
        var rest = binding;
        // Prefixes may come in either order, so "Ctrl+Alt+X" and "Alt+Ctrl+X" both leave X with
        // both flags set.
        while (true)
        {
            if (rest.StartsWith("Alt+", StringComparison.Ordinal))
            {
                alt = true;
                rest = rest[4..];
            }
            else if (rest.StartsWith("Ctrl+", StringComparison.Ordinal))
            {
                ctrl = true;
                rest = rest[5..];
            }
            else
            {
                break;
            }
        }
        if (!Enum.TryParse(rest, out Keys key) || !keys.IsKeyDown(key))
        {
            return false;
        }
        // Ctrl and Alt must match the prefixes exactly, so "H" is not down while Alt is held and
        // "Alt+H" is not down without it. A binding naming an Alt or Ctrl key is exempt from that
        // key's own test, so "LeftAlt" is down even though Alt is then held.
        return (AltDown(keys) == alt || key is Keys.LeftAlt or Keys.RightAlt)
            && (CtrlDown(keys) == ctrl || key is Keys.LeftControl or Keys.RightControl);
    }

    private bool IsDown(GameAction a, KeyboardState keys, GamePadState pad, bool padToo = true)
    {
        foreach (var k in KeysOf(a))
        {
            if (KeyDown(keys, k))
            {
                return true;
            }
        }
        if (padToo && pad.IsConnected)
        {
            foreach (var b in Bindings.Buttons(a))
            {
                if (Enum.TryParse(b, out Buttons button) && pad.IsButtonDown(button))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Drops what hasn't been read.  Needed when the game
    /// silently changes which screen it means, so the input
    /// doesn't come out the other side.
    /// </summary>
    public void Swallow()
    {
        _pressed.Clear();
        _clicks.Clear();
        _newInput = null;
        MiddleClicked = false;
        WheelSteps = 0;
    }

    #region Input recording

    /// <summary>
    /// Whether the game's timed pauses fly past.  While on, input is not kept
    /// between reads; a confirm or a click skips the pause
    /// (<see cref="SkipsPause"/>).
    /// </summary>
    public bool SkipPauses { get; set; }

    /// <summary>
    /// Ctrl+S: toggles the sound.
    /// </summary>
    public Action? ToggleSound { get; set; }

    /// <summary>Whether any input is waiting to be read.</summary>
    public bool HasBuffered => _waiting.Count > 0;

    /// <summary>How many presses are waiting to be read.</summary>
    public int Buffered => _waiting.Count;
    
    /// <summary>How many presses are kept between reads at most.</summary>
    public const int BufferSize = 15;
    
    /// <summary>
    /// A press kept between reads: the actions it stands for, its name, and
    /// its DOS scan and character codes.
    /// </summary>
    private sealed record Waiting(
        HashSet<GameAction> Pressed,
        (InputDevice Source, string Name)? New,
        (byte Scan, byte Char)? Dos,
        bool Shifted = false,
        bool ShiftHeld = false);
    
    private readonly List<Waiting> _waiting = new();
    
    /// <summary>
    /// An action handed in by another source, and not to be kept the way this
    /// source's own are.
    /// </summary>
    private bool _injected;

    /// <summary>
    /// When <paramref name="reading"/>, replaces this frame's input with what
    /// the kept presses resolve to; otherwise keeps this frame's input for a
    /// later read.
    /// </summary>
    public void ReadingKeys(bool reading, bool scanRead = true)
    {
        if (reading)
        {
            // With nothing kept, this frame's input is read as it stands. Ctrl+S is handled here
            // because kept presses go through ToggleSoundIfRead instead.
            if (_waiting.Count == 0)
            {
                if (_newInput is { Source: InputDevice.Keyboard, Name: "Ctrl+S" })
                {
                    ToggleSound?.Invoke();
                }
                return;
            }
            // An injected action overrides whatever was kept: the buffer is emptied and the
            // injected action stays in this frame's input.
            if (_injected)
            {
                Discard();
                return;
            }

            // This frame's press joins the buffer first, so it takes part in resolving.
            if (_pressed.Count > 0 || _newInput is not null)
            {
                Keep();
            }
            // Only the first kept press is tested for the sound toggle.
            ToggleSoundIfRead(_waiting[0]);

            Waiting? key;
            // With scan reads off and the first kept press carrying only a character code, just
            // that press is taken; the rest of the buffer is not discarded here.
            if (!scanRead && _waiting.Count > 0 && _waiting[0].Dos is { Scan: 0, Char: var ch })
            {
                key = ResolveSingle(ch);
            }
            else
            {
                key = Resolve(_waiting, Bindings, UseAmigaKeys, AmigaAltKeys);
                Discard();
            }
            // This frame's input is replaced outright; when nothing resolves, nothing is read.
            _pressed.Clear();
            _newInput = null;
            _newShifted = false;
            _newShiftHeld = false;
            if (key is not null)
            {
                _pressed.UnionWith(key.Pressed);
                _newInput = key.New;
                _newShifted = key.Shifted;
                _newShiftHeld = key.ShiftHeld;
                if (key.New is { } n)
                {
                    LastDevice = n.Source;
                }
            }
        }
        else
        {
            // Nothing is kept and this frame's input is left in place, so SkipsPause can still see
            // a confirm or a click.
            if (SkipPauses)
            {
                return;
            }
            // An injected action is not kept, but it is cleared with the rest so a screen that is
            // not reading does not act on it.
            if (!_injected)
            {
                if (_pressed.Count > 0 || _newInput is not null)
                {
                    Keep();
                }
            }
            _pressed.Clear();
            _clicks.Clear();
            _newInput = null;
            _newShifted = false;
            _newShiftHeld = false;
        }
    }

    /// <summary>
    /// A kept press whose DOS scan code is 19 toggles the sound when it is read.
    /// </summary>
    private void ToggleSoundIfRead(Waiting key)
    {
        if (key.Dos is (19, _))
        {
            ToggleSound?.Invoke();
        }
    }

    /// <summary>
    /// Keeps this frame's reading for a screen that looks at the input later.
    /// A full buffer keeps nothing more.
    /// </summary>
    private void Keep()
    {
        // The earliest presses win: once BufferSize presses wait, the sixteenth and later are
        // dropped until a read or Discard.
        if (_waiting.Count >= BufferSize)
        {
            return;
        }
        (byte Scan, byte Char)? dos = _newInput is { Source: InputDevice.Keyboard, Name: var name }
            ? DosKeys.Of(name) : null;
        _waiting.Add(new(new(_pressed), _newInput, dos, _newShifted, _newShiftHeld));
    }

    /// <summary>
    /// What the kept presses say, against the bindings given.  A single press,
    /// or one without DOS codes, is itself; otherwise the last press is read by
    /// its code the way the first one was, and names the actions bound to that
    /// key.
    /// </summary>
    private static Waiting? Resolve(List<Waiting> waiting, InputBindings bindings, bool amiga, bool altToo)
    {
        var last = waiting[^1];
        // A single kept press, or a last one with no DOS codes, is taken as is. Presses between
        // the first and the last never count.
        if (waiting.Count == 1 || last.Dos is not { } dos)
        {
            return last;
        }
        var code = dos.Scan != 0 ? dos.Scan : dos.Char;
        var firstNoScan = waiting[0].Dos is (0, _);
        // When the first and last presses agree on having a scan code, the last stands. Otherwise
        // the last's code is looked up as a scan code if the first had none, or as a character if
        // the first had one.
        if (firstNoScan == (dos.Scan == 0))
        {
            return last;
        }
        var name = firstNoScan ? DosKeys.OfScan(code) : DosKeys.OfCharacter(code);
        if (name is null)
        {
            // A code with no key name reads as nothing, and the caller still empties the buffer.
            return null;
        }
        var pressed = new HashSet<GameAction>();
        foreach (var a in Enum.GetValues<GameAction>())
        {
            if (KeysOf(bindings, a, amiga, altToo).Contains(name))
            {
                pressed.Add(a);
            }
        }
        // The rebuilt press carries no Shift flags.
        return new Waiting(pressed, (InputDevice.Keyboard, name), DosKeys.Of(name));
    }

    private Waiting? ResolveSingle(byte scan)
    {
        // Only the first kept press is consumed and returned. In its place goes a press whose scan
        // slot holds the code given, named by that code read as a character, so later reads still
        // see it.
        var kept = _waiting[0];
        _waiting.RemoveAt(0);
        var key = DosKeys.OfCharacter(scan);
        var pressed = new HashSet<GameAction>();
        if (key is not null)
        {
            foreach (var a in Enum.GetValues<GameAction>())
            {
                if (KeysOf(a).Contains(key))
                {
                    pressed.Add(a);
                }
            }
        }
        _waiting.Insert(0, new Waiting(pressed, key is null ? null : (InputDevice.Keyboard, key), (scan, 0)));
        return kept;
    }

    /// <summary>
    /// Throws away what's been kept without it having been read.
    /// </summary>
    public void Discard()
    {
        _waiting.Clear();
    }

    /// <summary>
    /// Reads the kept input for a battle's automatic mode as a DOS code:
    /// 32, 45 or 50 for the keys it knows, 0 for anything else
    /// (<see cref="DosKeys"/>).
    /// </summary>
    public byte TakeAiKey()
    {
        if (_waiting.Count == 0)
        {
            return 0;
        }
        ToggleSoundIfRead(_waiting[0]);
        var amiga = UseAmigaKeys;
        var key = Resolve(_waiting, Bindings, amiga, AmigaAltKeys);
        Discard();
        if (key is null)
        {
            return 0;
        }
        // Order matters: a press bound to both FightManual and FightQuickMagic gives 32.
        if (key.Pressed.Contains(GameAction.FightManual))
        {
            return 32;
        }
        if (key.Pressed.Contains(GameAction.FightQuickMagic))
        {
            return 50;
        }
        // With the Amiga keys, FightAltX is never consulted; besides the two actions above, only a
        // press whose scan code is 32 gives a nonzero result.
        if (amiga)
        {
            return key.Dos is (32, _) ? (byte)32 : (byte)0;
        }
        if (key.Pressed.Contains(GameAction.FightAltX))
        {
            return 45;
        }
        // Otherwise the press's own code passes only if it is one of the three known.
        byte code = key.Dos is { } dos ? (dos.Scan != 0 ? dos.Scan : dos.Char) : (byte)0;
        return code is 32 or 45 or 50 ? code : (byte)0;
    }

    #endregion
    
    /// <summary>
    /// Whether this frame skips a timed pause: pauses are being skipped and
    /// a confirm or a click came.
    /// </summary>
    public bool SkipsPause => SkipPauses && (Pressed(GameAction.Confirm) || _clicks.Count > 0);
}
