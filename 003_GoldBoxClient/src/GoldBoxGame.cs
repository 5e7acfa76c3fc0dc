using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Client.Screens;
using GoldBox.Core;
using GoldBox.Core.Explore;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GoldBox.Client;

public sealed class GoldBoxGame : Game, IScreenHost
{
    public const int FrameWidth = 320, FrameHeight = 200;

    private readonly GraphicsDeviceManager _graphics;
    private readonly Stack<IScreen> _screens = new();
    private readonly Func<IScreenHost, IScreen> _firstScreen;
    private readonly int _scale;

    private readonly IndexedFrame _frame = new(FrameWidth, FrameHeight);
    public List<Func<IndexedFrame>> SidePanels { get; } = [];

    /// <summary>One texture per panel, made once and re-used every frame; a
    /// texture is only made anew when its panel changes size.</summary>
    private readonly List<FrameTexture> _panelTextures = [];
    private int[] _panelWidths = [];

    /// <summary>Which panels were drawn, from their actual widths: a panel gets no
    /// width until it has content, so this is how the window knows when one
    /// appears.</summary>
    private bool[] _panelsShown = [];
    private SpriteBatch _batch = null!;
    private FrameTexture _texture = null!;
    private Rectangle _dest;

    /// <summary>Keys the host gets to see first. The first hotkey that claims the
    /// key owns it, and the screen never sees it.</summary>
    public List<Func<IScreen, ActionInput, bool>> Hotkeys { get; } = [];

    public ActionInput Input { get; }

    /// <summary>Shown in the window title when set.</summary>
    public string? Problem { get; init; }
    public ScreenPalette Palette { get; init; }
    public FrameScaling Scaling { get; set; }

    /// <summary>Fit the whole row of frame and panels into the window when the
    /// panels would not fit beside the frame at its own scale.</summary>
    public bool ShrinkToFit { get; set; }

    /// <summary>Gives the frame 240 window rows instead of 200, the 4:3 shape;
    /// the width stays the frame's.</summary>
    public bool Stretch43 { get; init; }

    /// <summary>A host with rebound keys. The bindings belong to whoever starts the
    /// game; the window only reads them here and lets `SaveBindings` write a change
    /// back out, so a player's keys survive.</summary>
    public GoldBoxGame(Func<IScreenHost, IScreen> firstScreen, InputBindings bindings, int scale = 3)
    {
        _firstScreen = firstScreen;
        // Scale 3 gives a 960 by 600 back buffer; the clamp keeps any requested scale between 1
        // and 8.
        _scale = Math.Clamp(scale, 1, 8);
        Input = new ActionInput(bindings);
        _graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = FrameWidth * _scale,
            PreferredBackBufferHeight = FrameHeight * _scale,
            SynchronizeWithVerticalRetrace = true,
        };
        IsMouseVisible = true;
        Window.AllowUserResizing = true;
        Window.Title = "Gold Box: Pool of Radiance";
    }

    protected override void Initialize()
    {
        // A 4:3 window: 240 rows for the frame's 200, the width left as it is.
        if (Stretch43) { _graphics.PreferredBackBufferHeight = 240 * _scale; _graphics.ApplyChanges(); }
        base.Initialize();
    }

    /// <summary>Widens the window when a panel appears that it has no room for;
    /// `PanelRoom` decides the width.</summary>
    private void MakeRoomForPanels()
    {
        // There is no device before initialisation, and no panel widths until the first Draw.
        if (GraphicsDevice is null || _panelWidths.Length == 0) return;

        var screen = GraphicsDevice.Viewport;
        // Widen records which panels are shown even when it returns null, so one panel asks for
        // room only once per appearance.
        if (PanelRoom.Widen(ref _panelsShown, _panelWidths, FrameWidth, _scale, screen.Width) is not { } width) return;

        _graphics.PreferredBackBufferWidth = width;
        // The current height is kept, so a height the player dragged the window to survives the
        // widening.
        _graphics.PreferredBackBufferHeight = screen.Height;
        _graphics.ApplyChanges();
    }

    protected override void LoadContent()
    {
        _batch = new SpriteBatch(GraphicsDevice);
        _texture = new FrameTexture(GraphicsDevice, FrameWidth, FrameHeight);

        var first = _firstScreen(this);
        // A null first screen leaves the stack empty, and Update then only waits for ESC or a
        // click to quit.
        if (first is not null) _screens.Push(first);
        if (Problem is not null) Window.Title = "Gold Box: " + Problem;
    }

    // ---- screen stack ---------------------------------------------------

    public void Push(IScreen screen) { _screens.Push(screen); Input.Swallow(); }

    public void Pop()
    {
        // The last screen is never popped, so Peek in Update and Draw always has a screen once one
        // was pushed.
        if (_screens.Count > 1) _screens.Pop();
        Input.Swallow();
    }

    public void Replace(IScreen screen) { _screens.Clear(); _screens.Push(screen); Input.Swallow(); }

    public void Quit() => Exit();

    /// <summary>Writes the player's bindings back out, so a re-bound key is there
    /// next time the game starts.</summary>
    public void SaveBindings() => ClientSettings.SaveBindings(Input.Bindings);

    // ---- loop -----------------------------------------------------------

    protected override void Update(GameTime gameTime)
    {
        // The widths come from the previous Draw, so a panel that appears in one frame widens the
        // window on the next Update.
        MakeRoomForPanels();
        ReadPads();

        var pad = PadSelection.Select(_pads, PadChoice);
        // With no pad chosen, slot 0 is read, connected or not; with no slots at all, the default
        // state is used.
        var padState = pad is null ? (_padStates.Length > 0 ? _padStates[0] : default)
                                   : _padStates[pad.Value];

        // A pad gets a name only if it has a number above zero among the numbered pads; otherwise
        // PadName is null.
        Input.PadName = pad is null ? null : PadSelection.Numbered(_pads).FirstOrDefault(n => n.Item2.Slot == pad.Value) is var tuple && tuple.Item1 > 0 ? PadSelection.Label(tuple.Item1, tuple.Item2) : null;
        ActivePad = pad;
        // ToFrame maps the mouse through _dest from the last Draw; before any Draw that is empty,
        // so the mouse maps to no frame point.
        Input.Update(Keyboard.GetState(), padState, pad,
                     Mouse.GetState(), gameTime.TotalGameTime, ToFrame);

        if (_screens.Count == 0)
        {
            // Nothing to draw for: ESC or a click quits.
            if (Input.Pressed(GameAction.Cancel) || Input.Clicks.Count > 0) Exit();
            base.Update(gameTime);
            return;
        }

        // A host's own keys are read before the screen gets the key, and a key the
        // host claims is a key the screen never sees.
        foreach (var hotkey in Hotkeys)
        {
            // A claimed key ends the frame's update, so the screen also gets no hover, clicks or
            // Update this frame.
            if (hotkey(_screens.Peek(), Input)) { base.Update(gameTime); return; }
        }

        var screen = _screens.Peek();

        // A screen paints its own control under the cursor, so the mouse has to find
        // it before `MapClick`, and only while the mouse is the device last used:
        // a keyboard nudge is a nudge, not a grab of the mouse.
        if (Input.MousePosition is { } mouse && Input.LastDevice == InputDevice.Mouse)
            screen.Hover(mouse.X, mouse.Y);

        foreach (var click in Input.Clicks)
        {
            // Clicks become injected actions before screen.Update, so the screen reads them like
            // keys.
            if (screen.MapClick(click) is { } action) Input.Inject(action);
        }

        screen.Update(Input);
        base.Update(gameTime);
    }

    /// <summary>Which attached controller the game should read.</summary>
    public PadChoice PadChoice { get; set; }

    /// <summary>Every attachable pad, as the game found it this frame.</summary>
    public IReadOnlyList<PadInfo> Pads => _pads;

    /// <summary>
    /// A slot outside the read range gives the default state, which is not connected.
    /// </summary>
    public GamePadState PadState(int slot)
        => slot >= 0 && slot < _padStates.Length ? _padStates[slot] : default;

    /// <summary>Which pad drove the game on the frame just read, if one drove it at all.</summary>
    public int? ActivePad { get; private set; }

    /// <summary>Slots are fixed; a pad can arrive or leave any frame, and naming it
    /// once is what lets the player say which one they mean.</summary>
    private PadInfo[] _pads = [];
    private GamePadState[] _padStates = [];

    private void ReadPads()
    {
        var slots = GamePad.MaximumGamePadCount;
        // The arrays are rebuilt only when the slot count changes; otherwise each slot keeps last
        // frame's state, which is how arrivals and departures are logged once.
        if (_pads.Length != slots) { _pads = new PadInfo[slots]; _padStates = new GamePadState[slots]; }

        for (var slot = 0; slot < slots; slot++)
        {
            var state = GamePad.GetState(slot);
            _padStates[slot] = state;
            if (!state.IsConnected)
            {
                if (_pads[slot].Connected) Console.Error.WriteLine($"pad slot {slot}: gone");
                _pads[slot] = new PadInfo(slot, false, "", "");
            }
            else if (!_pads[slot].Connected)
            {
                // Capabilities are read only when a pad arrives, not every frame.
                var caps = GamePad.GetCapabilities(slot);
                _pads[slot] = new PadInfo(slot, true, caps.DisplayName ?? "", caps.Identifier ?? "");
                Console.Error.WriteLine($"pad slot {slot}: {_pads[slot].Name} ({_pads[slot].Identifier})");
            }
        }
    }

    public static GamePadState FirstConnectedPad(int slots, Func<int, GamePadState> state)
    {
        for (var slot = 0; slot < slots; slot++)
        {
            var pad = state(slot);
            if (pad.IsConnected) return pad;
        }

        // With no pad connected this falls back to slot 0's state, and with zero slots to the
        // default state.
        return slots > 0 ? state(0) : default;
    }

    private Point? ToFrame(Point p)
        => FramePoint((_dest.X, _dest.Y, _dest.Width, _dest.Height), p.X, p.Y) is { } point ? new Point(point.X, point.Y) : null;

    /// <summary>Where a window pixel lands on the frame, in frame pixels, given where
    /// the frame is drawn; null off the frame.</summary>
    public static (int X, int Y)? FramePoint((int X, int Y, int Width, int Height) dest, int x, int y)
    {
        // An empty destination, as before the first Draw, maps no point.
        if (dest.Width <= 0 || dest.Height <= 0) return null;
        if (x < dest.X || y < dest.Y || x >= dest.X + dest.Width || y >= dest.Y + dest.Height) return null;
        // Integer division floors, so results stay inside the frame. For a dest of (40, 0, 960,
        // 600), the window point (520, 300) gives (480*320/960, 300*200/600) = (160, 100).
        return ((x - dest.X) * FrameWidth / dest.Width, (y - dest.Y) * FrameHeight / dest.Height);
    }

    protected override void Draw(GameTime gameTime)
    {
        if (_screens.Count > 0) _screens.Peek().Draw(_frame, Input);
        else _frame.Clear(0);

        _texture.Upload(_frame, Palette, Scaling);

        var screen = GraphicsDevice.Viewport;
        var height = Stretch43 ? 240 : FrameHeight;
        var panels = SidePanels.Select(p => p()).ToList();
        // A null panel gets width 0 but keeps its index, so the widths line up with SidePanels for
        // PanelRoom.
        _panelWidths = panels.Select(p => p?.Width ?? 0).ToArray();
        var shown = panels.OfType<IndexedFrame>().ToList();

        var layout = Layout(Scaling, ShrinkToFit, screen.Width, screen.Height, height,
            [.. shown.Select(p => (p.Width, p.Height))]);
        // Only the panels the layout placed are drawn; the rest are dropped for this frame.
        shown = shown.Take(layout.Panels.Count).ToList();
        var (fx, fy, fw, fh) = layout.Frame;
        // This rectangle is kept for mapping mouse positions on the next Update.
        _dest = new Rectangle(fx, fy, fw, fh);

        GraphicsDevice.Clear(Color.Black);
        _batch.Begin(
            samplerState: FrameScalers.Filtered(Scaling) ? SamplerState.LinearClamp : SamplerState.PointClamp);
        _batch.Draw(_texture.Texture, _dest, Color.White);

        for (var i = 0; i < shown.Count; i++)
        {
            var panel = shown[i];
            if (_panelTextures.Count <= i)
                _panelTextures.Add(new FrameTexture(GraphicsDevice, panel.Width, panel.Height));
            else if (_panelTextures[i].Texture.Width != panel.Width ||
                     _panelTextures[i].Texture.Height != panel.Height)
            {
                // A panel can change size between frames.
                _panelTextures[i].Dispose();
                _panelTextures[i] = new FrameTexture(GraphicsDevice, panel.Width, panel.Height);
            }
            // Panels are always uploaded with Original scaling, whatever the player picked for the
            // frame.
            _panelTextures[i].Upload(panel, Palette, FrameScaling.Original);
            var (x, y, w, h) = layout.Panels[i];
            _batch.Draw(_panelTextures[i].Texture, new Rectangle(x, y, w, h), Color.White);
        }

        _batch.End();
        base.Draw(gameTime);
    }

    /// <summary>The largest whole-number scale the frame fits the viewport at, and
    /// how many panels, in order, fit beside it at that scale.</summary>
    public static (int Scale, int Shown) PanelLayout(int viewportWidth, int viewportHeight, int frameHeight,
        IReadOnlyList<int> widths)
    {
        // For a 1280 by 800 viewport and height 200 this gives min(4, 4) = 4. It never goes below
        // 1, even in a window smaller than the frame.
        var scale = Math.Max(1, Math.Min(viewportWidth / GoldBoxGame.FrameWidth, viewportHeight / frameHeight));
        var width = GoldBoxGame.FrameWidth;
        var shown = 0;
        foreach (var panel in widths)
        {
            // Panels are taken in order, and the first that does not fit stops the run, so a
            // narrower panel after it is not shown either.
            if ((width + panel) * scale > viewportWidth) break;
            width += panel;
            shown++;
        }

        return (scale, shown);
    }

    /// <summary>Where the frame and each panel sit in the window, by the scaling the
    /// player asked for. When not every panel fits beside the frame and
    /// <paramref name="shrink"/> is set, the whole row is laid out smaller so that
    /// every panel comes along.</summary>
    public static GoldBoxGame.ScreenLayout Layout(FrameScaling scaling, bool shrink, int viewportWidth,
        int viewportHeight, int frameHeight, IReadOnlyList<(int Width, int Height)> panels)
    {
        var (scale, shown) = PanelLayout(viewportWidth, viewportHeight, frameHeight,
            [.. panels.Select(p => p.Width)]);
        // This is the row's width in frame pixels. A 320 frame with panels of 160 and 80 gives
        // 560.
        var across = FrameWidth + panels.Sum(p => p.Width);

        if (shrink && shown < panels.Count)
        {
            if (scaling == FrameScaling.Original)
            {
                // The whole row at the largest whole-number multiple it fits, centred.
                var drawn = Math.Min(viewportWidth / across, viewportHeight / frameHeight);
                // Below 1 the row cannot fit whole, and this falls through to the normal layout
                // with fewer panels.
                if (drawn >= 1)
                {
                    var height = frameHeight * drawn;
                    var x = (viewportWidth - across * drawn) / 2;
                    var y = (viewportHeight - height) / 2;
                    return Row((x, y, FrameWidth * drawn, height), panels, p => p.Width * drawn);
                }
            }
            else
            {
                // Any other scaling: the whole row scales together to the largest
                // fit of the window, centred.
                long gw, gh;
                // The aspect ratios are compared by cross-multiplying in long, so large sizes
                // cannot overflow int. When this holds, width is the limit.
                if ((long)viewportWidth * frameHeight <= (long)viewportHeight * across)
                {
                    gw = viewportWidth;
                    gh = (long)viewportWidth * frameHeight / across;
                }
                else
                {
                    gw = (long)viewportHeight * across / frameHeight;
                    gh = viewportHeight;
                }

                var height = (int)Math.Max(1, gh);
                var frameW = (int)Math.Max(1, FrameWidth * gw / across);
                // The widths are summed after truncation, so centring uses the width actually
                // drawn.
                var rowW = frameW + panels.Sum(p => (int)(p.Width * gw / across));
                var x = (viewportWidth - rowW) / 2;
                var y = (viewportHeight - height) / 2;
                return Row((x, y, frameW, height), panels, p => (int)(p.Width * gw / across));
            }
        }

        // The frame is placed in what is left after the shown panels at the whole-number scale.
        var frame = FrameScalers.Place(scaling, viewportWidth - panels.Take(shown).Sum(p => p.Width * scale),
            viewportHeight, FrameWidth, frameHeight);
        return Row(frame, panels.Take(shown).ToList(), p => p.Width * scale);
    }

    private static ScreenLayout Row((int X, int Y, int Width, int Height) frame,
        IReadOnlyList<(int Width, int Height)> panels, Func<(int Width, int Height), int> width)
    {
        var boxes = new List<(int X, int Y, int Width, int Height)>();
        var x = frame.X + frame.Width;
        foreach (var panel in panels)
        {
            var w = width(panel);
            // A panel's height scales by the frame's drawn height over 200, so it stretches with
            // the frame. For a 600-row frame, a 100-row panel gets 300.
            boxes.Add((x, frame.Y, w, panel.Height * frame.Height / FrameHeight));
            x += w;
        }

        return new ScreenLayout(frame, boxes);
    }

    public sealed record ScreenLayout(
        (int X, int Y, int Width, int Height) Frame,
        IReadOnlyList<(int X, int Y, int Width, int Height)> Panels);

    protected override void UnloadContent()
    {
        // The null checks cover an unload before LoadContent ran.
        _texture?.Dispose();
        foreach (var texture in _panelTextures) texture.Dispose();
        _batch?.Dispose();
    }
}
