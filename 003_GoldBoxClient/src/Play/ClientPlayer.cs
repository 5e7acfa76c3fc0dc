namespace GoldBox.Client.Play;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading;
using GoldBox.Core.Ecl;
using GoldBox.Core.Doors;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Core.Sound;
using GoldBox.Data.Por;
using GoldBox.Data.Module;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Games;
using GoldBox.Data.Dax;

/// <summary>
/// The host the engine talks to, playing the game for a person.
/// </summary>
public sealed class ClientPlayer : IEclHost, IEncounterUi, ICombatRunner, IAreaUi
{
    private ScriptRunner _runner;

    private Func<EclMemory> _memory;
    private readonly TextWindow _text;
    private Dialog _dialog;
    private string[] _viewOverlay;
    private ViewPicture _freedPicture;
    private bool _atOnce;
    private bool _positionLineErased;
    private bool _pagePrompted;
    private bool _windowCleared;
    private bool _glyphsInWindow;
    private AmigaOverlandRecovery.Generator _amigaGenerator;
    private int _bottomRowClears;
    private readonly HashSet<PorGame> _interfaceFollowed = new();
    private int _positionLineDraws;
    private CombatChooser _chooser;
    private readonly CampState _noGameCamp = new();
    private readonly HashSet<PorGame> _effectsShown = new();
    private readonly HashSet<EclCharacter> _rosterHeld = new();
    private EclCharacter _rosterDrawnCurrent;
    private Dictionary<EclCharacter, EclCharacter> _rosterDrawn;
    private EclCharacter _rosterLit;
    private bool _rosterLitSet;

    public ClientPlayer(ScriptRunner runner, Func<EclMemory> memory)
    {
        _runner=runner;
        _memory=memory;
        _text = new TextWindow();
    }

    /// <summary>
    /// The text window, with its typing holds attached on first read.
    /// </summary>
    public TextWindow Text
    {
        // ??= attaches a hold only where none is set, so a delegate a caller put on the window is
        // kept.
        get
        {
            _text.Typed ??= TypeDelay;
            _text.WordTyped ??= WordDelay;
            _text.Hang ??= HangInPrint;
            return _text;
        }
    }

    /// <summary>
    /// A print that can go no further: while text is typed it hangs in an endless hold that
    /// keeps the command line.
    /// </summary>
    private void HangInPrint()
    {
        if (!TypesText)
            return;
        // While text is typed this never returns. Each hour-long hold keeps the command line. With
        // typing off the print goes on at once.
        while (true)
            _runner.Ask(new DelayRequest(System.TimeSpan.FromHours(1)) { KeepCommandLine = true });
    }

    /// <summary>
    /// Feeds the window's drawn rows out between characters, so the writing grows visibly
    /// instead of arriving whole. Hands the rows of <paramref name="box"/> to the window.
    /// </summary>
    private void TypesInto(TextWindow box)
    {
        // The rows are handed over before anything is typed, so the first frame already shows the
        // box. Each character and word then re-reads the rows before its hold.
        Window = box.WindowLines();
        box.Typed = () =>
        {
            Window = box.WindowLines();
            TypeDelay();
        };
        box.WordTyped = () =>
        {
            Window = box.WindowLines();
            WordDelay();
        };
    }

    /// <summary>
    /// The hold after a typed word, at the game speed.
    /// </summary>
    private void WordDelay()
    {
        // _atOnce silences both the word and the character holds while PrintAtOnce runs.
        if (!TypesText || _atOnce)
            return;
        byte speed = _memory().GameSpeed;
        if (speed > 0)
            _runner.Ask(new DelayRequest(TextWindow.AmigaWordDelay(speed))
            {
                Chained = true,
                KeepCommandLine = true
            });
    }

    /// <summary>
    /// The hold after each typed character: ten milliseconds per step of the game speed.
    /// </summary>
    private void TypeDelay()
    {
        if (!TypesText || _atOnce)
            return;
        var memory = _memory();
        int speed = memory.GameSpeed;
        // Both the player's setting and program memory must allow typing, and speed 0 means no
        // hold. Speed 5 gives 50 ms per character.
        if (!memory.TypesText || speed <= 0)
            return;
        _runner.Ask(new DelayRequest(System.TimeSpan.FromMilliseconds(10 * speed))
        {
            Chained = true,
            KeepCommandLine = true
        });
    }

    public ClientResources Resources { get; set; } = new ClientResources();

    /// <summary>
    /// The game being played, so the save command has its slots and the script's state to write.
    /// Null while no game is running.
    /// </summary>
    public System.Func<GoldBox.Data.Por.PorGame> Game { get; set; } = () => null;

    /// <summary>The remaining image is blocked out: nothing to draw this frame (case 1).</summary>
    public bool ViewBlanked { get; set; }

    /// <summary>The remaining image is blocked out of the view and the box (case 2).</summary>
    public bool ViewBoxBlank { get; set; }

    /// <summary>
    /// The window's presses-key prompts and pause, shared with the player's own Escape menu by
    /// wrapping the same ask; built on first use.
    /// </summary>
    private Dialog Dialog => _dialog ??= new Dialog(r => _runner.Ask(r), Text);

    /// <summary>
    /// The placeholder lines shown over the view window for the picture last asked for.
    /// Cleared when a frame is drawn again.
    /// </summary>
    public string[] ViewOverlay
    {
        get => _viewOverlay;
        private set
        {
            // Any new overlay clears PictureUndrawn. A null overlay also drops the view picture.
            _viewOverlay = value;
            PictureUndrawn = false;
            if (value == null)
                ViewPicture = null;
        }
    }

    /// <summary>
    /// What the view window is about to show: a close-up picture, a portrait, or a sprite at
    /// its distance.
    /// </summary>
    public ViewPicture ViewPicture { get; private set; }

    /// <summary>
    /// The engine's most recent notice over the view window.
    /// </summary>
    public string Notice { get; set; }

    public List<string> Log { get; } = new();

    /// <summary>
    /// The program's own menus: the character list, the handing-over list, the group menu and
    /// every picture page. What a player chooses through.
    /// </summary>
    public static bool IsProgramMenu(PlayerRequest request) =>
        request is ChoiceRequest or ListRequest or KeyRequest { AsMenu: true }
            or PartyMenuRequest or PickRequest or SheetRequest or CharacterPageRequest or IconRequest or ModifyRequest or HallMenuRequest or PageRequest;

    /// <summary>
    /// The menu has left the screen: back to plain text printing.
    /// </summary>
    public void MenuEnded(PlayerRequest request)
    {
        if (IsProgramMenu(request))
            Game()?.Memory.MenuAnimates = false;
    }

    /// <summary>
    /// A program menu goes to the surface with the close-up composed and the menu zone to
    /// animate into, when the loaded picture is in play; otherwise it stays as asked.
    /// </summary>
    public PlayerRequest MenuAsked(PlayerRequest request)
    {
        // The request is left alone unless it is a program menu, memory has MenuAnimates set and a
        // frame is loaded.
        if (!IsProgramMenu(request) || !(Game()?.Memory.MenuAnimates == true) || !FramesLoaded)
            return request;
        switch (request)
        {
            // The first pass turns on animation and EveryPass. A request that already has
            // EveryPass takes the next case and passes unchanged, so it is never rewrapped.
            case ChoiceRequest c when !c.EveryPass:
                if (Interface == Venue.Shop) VenuePictureOver = true;
                return c with { Animates = true, EveryPass = true };
            case ChoiceRequest c:
                if (Interface == Venue.Shop) VenuePictureOver = true;
                return c;
            case HallMenuRequest h:
                var hs = Hall;
                if (hs != null) hs.PictureOver = HallPicture.Whole;
                return h with { EveryPass = true };
            case KeyRequest k when k.AsMenu && !k.EveryPass:
                return k with { EveryPass = true };
            default:
                return request;
        }
    }

    /// <summary>
    /// Whether the window holds a frame a menu can animate over: the camp, a drawn loot screen,
    /// or a close-up picture that no fight has freed.
    /// </summary>
    private bool FramesLoaded => Camping ||
        (Interface == Venue.Loot && LootDrawn) ||
        this.ViewPicture is { Kind: ViewPictureKind.Picture } p && !ReferenceEquals(p, _freedPicture);

    /// <summary>
    /// A venue's picture stays over the window: set by the first menu asked in a shop, cleared
    /// when the venue is drawn or left.
    /// </summary>
    public bool VenuePictureOver { get; private set; }

    ///<summary>The loot screen has been drawn</summary>
    public bool LootDrawn { get; private set; }

    private int Choose(string prompt, IReadOnlyList<string> items, bool vertical = false, int? cancel = null, bool animates = false, int? listRow = null, bool scriptText = false, (int Top, int Bottom)? amigaPens = null, ListPaging paging = null)
    {
        var memory = _memory();
        bool animated = memory.MenuAnimates && FramesLoaded;
        animates |= animated;
        // MenuAnimates is reset in finally, so one menu uses up the arming even when the ask
        // throws. An answer that is not an int counts as 0.
        try
        {
            return _runner.Ask(new ChoiceRequest(prompt, items, vertical, cancel) { Animates = animates, EveryPass = animated, ListRow = listRow, Paging = paging, ScriptText = scriptText, AmigaPens = amigaPens }) is int n ? n : 0;
        }
        finally
        {
            // This reset happens for every choice, so arming applies to one menu only.
            memory.MenuAnimates = false;
        }
    }

    /// <summary>
    /// Whether the close-up picture is armed to animate the next menu, as program memory holds it.
    /// </summary>
    public bool PictureArmed { get => _memory().PictureArmed; set => _memory().PictureArmed = value; }

    /// <summary>
    /// Whether typed output is held back between characters the way the original holds it.
    /// </summary>
    public bool TypesText { get; set; } = true;

    private bool CloseUpAnimates => _memory().PictureShown && PictureArmed && ViewPicture is { Kind: ViewPictureKind.Picture };

    /// <summary>
    /// One response line, at once, then the key the player presses to go on.
    /// </summary>
    private void Acknowledge(string text)
    {
        PrintAtOnce(text);
        _runner.Ask(new KeyRequest(null));
    }

    private void PrintAtOnce(string text)
    {
        // The flag is reset in finally, so an exception cannot leave later text printed at once.
        _atOnce = true;
        try
        { Text.Print(text, true, 14); }
        finally
        { _atOnce = false; }
    }

    /// <summary>
    /// Makes a full text window pause for a key press, marking the page prompt as raised.
    /// </summary>
    public void InstallPaging() => Text.Pause = () => { _pagePrompted = true; _runner.Ask(new KeyRequest (null) { PagePrompt = true }); };

    /// <summary>
    /// The page prompt raised since the last command prompt, taken and forgotten.
    /// </summary>
    public void ForgetPagePrompt() => _pagePrompted = false;

    /// <summary>
    /// Whether the page prompt still stands after the last print.
    /// </summary>
    public bool PagePromptStands => _pagePrompted;

    /// <summary>
    /// Whether the position line is erased; taking the erasure back draws the line again.
    /// </summary>
    public bool PositionLineErased
    {
        get => _positionLineErased;
        // Only taking the erasure back redraws the line at once. Erasing draws nothing.
        set
        {
            _positionLineErased = value;
            if (!value)
                PositionLineNow();
        }
    }

    ///<summary>The line last drawn</summary>
    public string DrawnPositionLine { get; private set; }

    ///<summary>Where the position line comes from, set by the loop</summary>
    public Func<string> PositionLineSource { get; set; }

    public void PositionLineNow() => DrawnPositionLine = PositionLineSource?.Invoke();

    public void Print(string text, bool clearFirst)
    {
        if (clearFirst)
            Text.Home();
        Text.Print(text, clearFirst);
        Journal.Printed(text, clearFirst);
    }

    public void PrintReturn()
    {
        Text.NewLine();
        Journal.NewLine();
    }

    /// <summary>
    /// Every line printed, as the player read it.
    /// </summary>
    public JournalLog Journal { get; } = new();

    /// <summary>
    /// The original's <c>CLEAR_BOX</c>: the image blocked out for the frames that follow, and
    /// the glyphs drawn in the view window gone.
    /// </summary>
    public void ClearBox()
    {
        ViewBlanked = true;
        ViewGlyphs = System.Array.Empty<(int, int, char)>();
        _windowCleared = true;
    }

    /// <summary>
    /// The original's <c>TXTHOME</c>: glyphs drawn into the window since its clear leave with
    /// it, and the cursor homes.
    /// </summary>
    public void TextHome()
    {
        if (_glyphsInWindow)
        {
            ViewGlyphs = System.Array.Empty<(int, int, char)>();
            ViewBoxBlank = false;
            // Only glyphs in columns and rows up to 16 go, and only when glyphs were drawn into
            // the window since its clear. The rest of the screen keeps its own.
            ScreenGlyphs = ScreenGlyphs.Where(g => g.Col > 16 || g.Row > 16).ToArray();
        }
        _glyphsInWindow = false;
        _windowCleared = false;
        Text.Home();
    }

    /// <summary>
    /// The program-drawn glyphs in the view window's area since its clear.
    /// </summary>
    public (int Col, int Row, char Ch)[] ViewGlyphs { get; private set; } = System.Array.Empty<(int, int, char)>();

    /// <summary>
    /// The program-drawn glyphs elsewhere on the screen.
    /// </summary>
    public (int Col, int Row, char Ch)[] ScreenGlyphs { get; private set; } = System.Array.Empty<(int, int, char)>();

    /// <summary>
    /// The bottom row has been redrawn: the glyphs drawn on it go.
    /// </summary>
    public void BottomRowDrawn()
    {
        // The Any check avoids building a new array when row 24 holds nothing.
        if (ScreenGlyphs.Any(g => g.Row == 24))
            ScreenGlyphs = ScreenGlyphs.Where(g => g.Row != 24).ToArray();
    }

    /// <summary>
    /// The command line has been redrawn: every screen glyph goes.
    /// </summary>
    public void CommandRedrawn() => ScreenGlyphs = System.Array.Empty<(int, int, char)>();

    /// <summary>
    /// Raw glyph bytes drawn from the cursor on, one column each: rows 17 to 22 go into the
    /// text window, the view window's area and the rest of the screen keep their own glyphs.
    /// </summary>
    public void DrawGlyphs(ushort address, IReadOnlyList<byte> glyphs)
    {
        int col = Text.Column, row = Text.Row;
        // After ClearBox, a cursor below row 13 is moved into the view window at column 2, row 5,
        // and the glyphs are marked as belonging to the cleared window.
        if (_windowCleared && row > 13)
        {
            col = 2;
            row = 5;
            _glyphsInWindow = true;
        }

        var list = new List<(int, int, char)>(ViewGlyphs);
        var screen = new List<(int, int, char)>(ScreenGlyphs);
        foreach (byte raw in glyphs)
        {
            char ch = GoldBox.Core.Explore.TextFont.RawGlyph(raw);
            if (col <= 39 && row <= 24)
            {
                if (row is >= 17 and <= 22 && col >= 1)
                    Text.Put(row, col, ch.ToString(), 15);
                else if (row is >= 1 and <= 15 && col is >= 1 and <= 15)
                {
                    // A later glyph in the same cell replaces the earlier one, so each cell holds
                    // at most one glyph.
                    list.RemoveAll(c => c.Item1 == col && c.Item2 == row);
                    list.Add((col, row, ch));
                }
                else
                {
                    screen.RemoveAll(c => c.Item1 == col && c.Item2 == row);
                    screen.Add((col, row, ch));
                }
            }
            // The column wraps at 256 (255 becomes 0). Glyphs past column 39 or row 24 are
            // dropped, but the column still advances.
            col = (col + 1) & 0xFF;
        }
        // Both arrays are replaced whole rather than changed in place.
        ViewGlyphs = list.ToArray();
        ScreenGlyphs = screen.ToArray();
        // The cursor ends one row down, at the column after the last glyph.
        Text.MoveTo(col, row + 1);
    }

    /// <summary>
    /// The message hold the script asked for (<c>DELAY SPEED</c>): prints with no line following
    /// wait it out before the next line is written.
    /// </summary>
    public void Delay()
    {
        var hold = AmigaView.MessagePause(_memory().GameSpeed);
        if (hold > System.TimeSpan.Zero)
            _runner.Ask(new DelayRequest(hold));
    }

    /// <summary>
    /// The original's <c>MENU</c>: the prompt printed, then the choices one a line below it,
    /// paged with the next and previous words, the window's lower rows cleared afterwards.
    /// </summary>
    public ushort VerticalMenu(string prompt, IReadOnlyList<string> choices)
    {
        Text.Home();
        Text.Print(prompt, true);
        // The list starts one row under the prompt, capped at row 22. The page size fills the
        // rest: a prompt ending on row 18 gives a first row of 19 and 4 rows per page.
        int first = System.Math.Min(Text.Row + 1, 22);
        var words = Resources.CombatTexts.Words(CombatMsg.AimNextPrevManual);
        var up = Choose(null, Upper(choices), vertical: true, listRow: first, scriptText: true, paging: new ListPaging(words.ElementAtOrDefault(0) ?? "NEXT", words.ElementAtOrDefault(1) ?? "PREV", 22 - first + 1, 0));
        // Rows 17 to 22 are cleared after the choice, whatever was picked.
        Text.ClearRect(1, 17, 38, 22);
        return (ushort)up;
    }

    /// <summary>
    /// The original's horizontal menu: the choices on one line, animated over the close-up
    /// while it stands.
    /// </summary>
    public ushort HorizontalMenu(IReadOnlyList<string> choices)
    {
        var labels = new List<string>();
        // The swap runs before upper-casing because it compares against the button text ordinally,
        // so case matters.
        labels.AddRange(Upper(OneWordSwap(choices)).Select(AmigaView.HmenuCase));
        return (ushort)Choose(null, labels, animates: CloseUpAnimates, amigaPens: AmigaView.HmenuPens);
    }

    /// <summary>
    /// A lone choice that is the button word is shown as the enter word.
    /// </summary>
    private IReadOnlyList<string> OneWordSwap(IReadOnlyList<string> choices)
    {
        // The swap happens only for exactly one choice, and only when both texts are non-empty.
        if (choices.Count == 1 && Resources.Texts.FromFiles(Msg.HmenuButton) is { Length: > 0 } button &&
            Resources.Texts.FromFiles(Msg.HmenuEnter) is { Length: > 0 } answer &&
            string.Equals(choices[0], button, System.StringComparison.Ordinal))
            return new[] { answer };
        return choices;
    }

    private static string[] Upper(IReadOnlyList<string> s) => s.Select(c => c.ToUpperInvariant()).ToArray();

    /// <summary>
    /// The original's <c>GET_IT</c> for numbers: asked again until the answer reads as a number,
    /// zero when the ask is abandoned.
    /// </summary>
    public int InputNumber()
    {
        var ask = new TextRequest("", true, AmigaView.On ? 5 : 6) { ScriptInput = true };
        if (!AmigaView.On)
        {
            string raw; ushort? n;
            do
            {
                // `with { }` gives a fresh copy of the request each round. A null answer means the
                // ask was abandoned and gives 0.
                if ((raw = _runner.Ask(ask with { }) as string) == null)
                    return 0;
                n = GoldBox.Core.Explore.DosLineInput.Number(raw);
            } while (n is null);
            return n.Value;
        }
        // NumberStyles.None rejects signs, spaces and separators, and any such answer reads as 0.
        return int.TryParse(AmigaView.Number(_runner.Ask, ask) ?? "", System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int amiga) ? amiga : 0;
    }

    /// <summary>
    /// The original's <c>GET_IT</c> for strings.
    /// </summary>
    public string InputString()
    {
        // The Amiga field is one character shorter and keeps the typed case. Anything but a string
        // answer gives an empty string.
        var ask = _runner.Ask(new TextRequest("", false, AmigaView.On ? 39 : 40) { KeepsCase = AmigaView.On, ScriptInput = true });
        return ask as string ?? "";
    }

    /// <summary>
    /// The original's <c>WHO_WANTS</c>: the member picked becomes the party's current one.
    /// </summary>
    public void Who(string prompt)
    {
        // The current member changes only on a pick of 0 or more with a party present.
        if (PickCharacter(prompt) is { } index and >= 0 && _memory().Party is { } party)
            party.CurrentIndex = index;
    }

    /// <summary>
    /// The original's <c>WHO_WANTS</c>, choosing: asked only where the party has members;
    /// -1 when nobody is picked.
    /// </summary>
    public int? PickCharacter(string prompt)
    {
        // With no party, no members or no trade context this gives null, and nothing is asked or
        // cleared.
        if (_memory().Party is not { Members.Count: > 0 } party || Trade(null) is not { } t)
            return null;
        Text.ClearRect(1, 17, 38, 22);
        return MemberPick.Run(t, AmigaView.Case(prompt), party.Current, Resources.SelectMenu ?? "Select") is { } c ? party.Members.IndexOf(c) : -1;
    }

    public ushort Parley(ushort haughty, ushort sly, ushort nice, ushort meek, ushort abusive) => 0;

    public ushort? EncounterMenu(EclEncounterMenu menu) => null;

    public void LoadCharacter(ushort index) => Log.Add($"LOADCHAR {index} [?]");

    public void LoadMonster(ushort monster, ushort count, ushort picture)
    { }

    public void SetupMonster(ushort monster, ushort distance, ushort picture)
    { }

    public void Approach()
    { }

    public void ClearMonsters()
    { }

    public ushort PartyStrength() => 0;

    public EclPartyCheck CheckParty(ushort field, ushort effect)
    {
        Log.Add($"CHKPARTY {field} {effect} [?] answered 0");
        return default;
    }

    public void Combat()
    { }

    public void Treasure(IReadOnlyList<ushort> values)
    { }

    public void Rob(ushort wholeParty, ushort moneyPercent, ushort itemChance) =>
        Log.Add($"ROB {wholeParty} {moneyPercent} {itemChance} [?] not applied");

    public void Damage(ushort attack, ushort dice, ushort sides, ushort bonus, ushort extra) =>
        Log.Add($"DAMAGE {attack} {dice}d{sides}+{bonus} {extra} [?] not applied");

    public void SpriteOff()
    { }

    public bool FindItem(ushort item) => false;

    public void AddNpc(ushort monster, ushort morale) =>
        Log.Add($"ADDNPC {monster} {morale} [?] not applied");

    public (ushort Problem, ushort Spell)? Spell(ushort spell) => null;

    public void Picture(ushort picture)
    { }

    public void LoadMap(int map)
    { }

    /// <summary>
    /// The original's <c>LOADFILES</c> for the outdoors: only logged.
    /// </summary>
    public void LoadOutdoorPicture() => Log.Add("LOADFILES outdoors (wilderness picture)");

    public void LoadWallSet(int slot, int? set)
    { }

    public void Clock(ushort minutes)
    { }

    /// <summary>
    /// The original's <c>CALL</c>s: logged, and routine 0xBA03 plays the sound cue its
    /// special-write cell names.
    /// </summary>
    public void Call(ushort routine)
    {
        Log.Add($"CALL {routine:X4}");
        // Only routine 0xBA03 plays a sound, and only when cell 0x03DE has been written. Values
        // other than 8 and 10 play nothing.
        if (routine == 0xBA03 && _memory().SpecialWriteValues.TryGetValue(0x03DE, out ushort cue))
            if (cue == 8)
                Sound.Cue(SoundCue.WheelSettle);
            else if (cue == 10)
                Sound.Cue(SoundCue.AwardWin);
    }

    /// <summary>Where sound cues go.</summary>
    public ISoundSink Sound { get; set; } = NoSound.Instance;

    public void Protect(ushort address)
    { }

    public ushort Random(ushort range) => 0;

    /// <summary>
    /// The art the overland recovery draws its tiles from.
    /// </summary>
    public OverlandArt RecoveryArt { get; set; }

    /// <summary>The view position of the recovery pan being drawn, null between recoveries.</summary>
    public (int, int)? RecoveryView { get; private set; }

    /// <summary>
    /// Runs the overland recovery over <see cref="RecoveryArt"/>, holding each pan frame.
    /// </summary>
    public void OverlandRecovery(OverlandRecoveryTables tables, bool animated, Func<ushort, ushort> random)
    {
        var art = RecoveryArt;
        int view = 0;
        // With no art, tiles come back null, the Amiga pass is skipped and nothing is marked
        // recovered.
        GoldBox.Core.Explore.OverlandRecovery.Run(tables, animated, t => art?.DosTile(t), random, (x, y) =>
        {
            RecoveryView = (x, y);
            int pass = view++;
            // Holds by pass number. Passes before Pan.Count hold 510 ms, the pass at Pan.Count
            // holds 410 ms, and any later pass holds one update.
            var hold = pass < tables.Pan.Count ? RecoveryFrame : pass == tables.Pan.Count ? RecoveryLastPass : AnimationTiming.OneUpdate;
            _runner.Ask(new DelayRequest(hold) { Animation = true });
        }, Delay, randomMode =>
        {
            var amiga = art?.AmigaRecovery;
            if (amiga != null)
                AmigaOverlandRecovery.Pass(amiga, art.AmigaTile, randomMode, _amigaGenerator ??= new AmigaOverlandRecovery.Generator(amiga), AmigaBeam);
        });
        RecoveryView = null;
        art?.MarkRecovered(tables);
    }

    private static byte AmigaBeam() => (byte)System.Random.Shared.Next(256);

    /// <summary>
    /// A new script is about to run: logged, and the bottom row is cleared.
    /// </summary>
    public void ScriptChanging(ushort script)
    {
        Log.Add($"NEWECL {script}");
        _glyphsInWindow = false;
        // The counter is bumped with Interlocked and read with Volatile.Read, so a reader on
        // another thread sees every clear.
        Interlocked.Increment(ref _bottomRowClears);
        BottomRowDrawn();
    }

    public int BottomRowClears => Volatile.Read(ref _bottomRowClears);

    public bool ProgramCamp() => Camp();

    public void Program(ushort program)
    {
        // Program numbers other than 0, 8 and 9 do nothing.
        switch (program)
        {
            case 0:
                TrainingHall();
                return;
            case 8:
                EndGameSequence();
                return;
            case 9:
                Camp();
                return;
        }
    }

    public HallState Hall { get; private set; }

    public EndScene Scene { get; set; }

    public Func<int, int, PorArtImage> EndArt { get; set; }

    public bool AmigaEndGame { get; set; } = true;

    /// <summary>
    /// The frame delays of an end-game picture, looked up on its disk and then on disks 1 to 8.
    /// </summary>
    public System.Func<int, int, System.Collections.Generic.IReadOnlyList<uint>> EndArtDelays => (disk, block) =>
    {
        var content = Game()?.Content;
        if (content == null)
            return System.Array.Empty<uint>();
        // The picture's own disk is tried first, then disks 1 to 8. A disk in that range is tried
        // twice. The first file with frames wins, and a frame without a delay counts as 0.
        foreach (int file in new[] { disk }.Concat(System.Linq.Enumerable.Range(1, 8)))
        {
            var pictures = content.Picture(GoldBox.Core.Game.EndGame.FileName(file), block);
            if (pictures is { Count: > 0 })
                return new List<uint>(pictures.Select(f => f.Delay ?? 0)).ToArray();
        }
        return System.Array.Empty<uint>();
    };

    /// <summary>
    /// The training hall's screens, with the camp's tools and a save that writes the hall state.
    /// </summary>
    public void TrainingHall()
    {
        var trade = Trade(Game()?.Encounter.State);
        if (trade == null)
            return;
        var game = Game();
        var camp = CampContextFor(trade, null);
        var state = new HallState();
        var context = new HallContext
        {
            Camp = new CampContext
            {
                Trade = camp.Trade,
                State = camp.State,
                Spells = camp.Spells,
                Rest = camp.Rest,
                Memory = camp.Memory,
                Cast = camp.Cast,
                Resources = camp.Resources,
                Save = l => SaveGame(l, 0),
                Saves = camp.Saves,
                Quit = camp.Quit,
                EditIcon = camp.EditIcon
            },
            State = state,
            Text = Resources.HallTexts,
            Memory = _memory(),
            Tables = Resources.Training,
            Random = n => game != null ? game.Rng.Next(n) : (ushort)0,
            Defaults = Resources.HallDefaults,
            Hooks = HallHooks,
            ProgramWord = () => ProgramWord
        };
        Hall = state;
        var memory = _memory();
        memory.InterfaceState = 0;
        try
        {
            HallScreens.Run(context);
            // A load that leaves the hall keeps the loaded state. Otherwise the state becomes 4 on
            // return.
            if (!state.LeaveAfterLoad)
                memory.InterfaceState = 4;
            DrawInterface();
        }
        finally
        {
            // Hall is cleared in finally so MenuAsked never marks a hall that has been left.
            Hall = null;
        }
    }

    private void OtherLayout() => Game()?.Loop.OtherLayoutDrawn();

    public void DrawInterface()
    {
        var game = Game();
        if (game == null)
        {
            // With no game the window reset still runs, using the state held in memory.
            InterfaceDrawn(_memory().InterfaceState);
            return;
        }
        FollowInterface(game);
        game.Loop.DrawInterface();
    }

    public void FollowInterface(PorGame g)
    {
        // The HashSet keeps a game from being subscribed twice.
        if (_interfaceFollowed.Add(g))
            g.Loop.InterfaceDrawn += InterfaceDrawn;
    }

    public bool PartyMenuUnder { get; set; }

    /// <summary>
    /// The interface has been drawn in <paramref name="state"/>: the windows are fresh, the
    /// position line back, and the exploring screen shows its default picture.
    /// </summary>
    public void InterfaceDrawn(byte state)
    {
        PartyMenuUnder = false;
        // PartyMenuUnder is cleared for every state, but the windows are refreshed only for states
        // 2 to 4.
        if (state != 2 && state != 3 && state != 4)
            return;
        WindowsDrawn();
        PositionLineErased = false;
        if (state == 2)
        {
            ShowPicture(29, null);
            // This must follow ShowPicture. Setting ViewOverlay there clears PictureUndrawn, so
            // setting it first would leave it false.
            PictureUndrawn = true;
        }
    }

    private void WindowsDrawn()
    {
        ViewBlanked = false;
        ViewBoxBlank = false;
        TextBoxFramed = false;
        ViewGlyphs = System.Array.Empty<(int, int, char)>();
        _glyphsInWindow = false;
        // Only glyphs on the bottom row survive a window redraw.
        ScreenGlyphs = ScreenGlyphs.Where(g => g.Row == 24).ToArray();
        Text.ClearRect(1, 17, 38, 22);
        ReleaseRosterNames();
    }

    private void VenueDrawn()
    {
        PartyMenuUnder = false;
        WindowsDrawn();
        VenuePictureOver = false;
        if (Interface == Venue.Loot)
            LootDrawn = true;
    }

    public bool PictureUndrawn { get; set; }

    public bool CampingLine => Camping ||
        (Interface == null && Hall == null && _memory().InterfaceState == 2 && Game()?.Loop.OverlandInterfacePending != true);

    public string ProgramWord { get; set; }

    public GoldBox.Client.Screens.WordSetting ProgramWordSetting =>
        new GoldBox.Client.Screens.WordSetting(() => ProgramWord, w =>
        {
            ProgramWord = w;
            ProgramWordChanged?.Invoke(w);
        });

    public Action<string> ProgramWordChanged { get; set; }

    public HallHooks HallHooks { get; } = new HallHooks();

    public void EndGameSequence() => HallScreens.EndGameSequence(this, Text, _runner.Ask, _memory());

    /// <summary>
    /// An encounter picture: a close-up picture or portrait at distance zero, a sprite further off.
    /// </summary>
    public void ShowEncounter(byte sprite, byte picture, int distance)
    {
        ViewBlanked = false;
        ViewOverlay = distance == 0
            ? new[] { "CLOSE-UP", $"PIC {picture}", "", "(ART NOT", "FOUND)" }
            : new[] { "MONSTER", $"SPRITE {sprite}", $"DISTANCE {distance}", "", "(ART NOT", "FOUND)" };
        // A head cell of 0xFF means no head: the close-up is a plain picture, and VenuePortrait is
        // left as it was.
        ushort head = _memory().Read(0x6DE1);
        if (distance == 0 && head != 0xFF)
            VenuePortrait = ((byte)head, picture);
        ViewPicture shown;
        if (distance != 0)
            shown = new ViewPicture(ViewPictureKind.Sprite, sprite, null, distance, _memory().Disk) { OnOverland = _memory().ViewMode != 1 };
        else if (head == 0xFF)
            shown = new ViewPicture(ViewPictureKind.Picture, picture, null, 0, _memory().Disk);
        else
            shown = new ViewPicture(ViewPictureKind.Portrait, picture, head, 0, _memory().Disk);
        ViewPicture = shown;
    }

    public void ShowEncounterSprite(byte sprite, byte picture, int distance)
    {
        // At distance 0 this still shows a sprite rather than a close-up, and VenuePortrait is
        // untouched.
        if (distance > 0)
        {
            ShowEncounter(sprite, picture, distance);
            return;
        }
        ViewBlanked = false;
        ViewOverlay = new[] { "MONSTER", $"SPRITE {sprite}", $"DISTANCE {distance}", "", "(ART NOT", "FOUND)" };
        ViewPicture = new ViewPicture(ViewPictureKind.Sprite, sprite, null, 0, _memory().Disk) { OnOverland = _memory().ViewMode != 1 };
    }

    public void ShowPicture(byte picture, byte? head)
    {
        ViewBlanked = false;
        ViewOverlay = head.HasValue
            ? new[] { "PICTURE", $"HEAD {head.Value}", $"BODY {picture}" }
            : new[] { "PICTURE", $"{picture}" };
        ViewPicture = head.HasValue
            ? new ViewPicture(ViewPictureKind.Portrait, picture, head.Value, 0, _memory().Disk)
            : new ViewPicture(ViewPictureKind.Picture, picture, null, 0, _memory().Disk);
        if (head.HasValue)
            VenuePortrait = (head.Value, picture);
    }

    public (byte, byte) VenuePortrait { get; private set; }

    public int PositionLineDraws => _positionLineDraws;

    public void ViewRedrawn()
    {
        PositionLineErased = false;
        Interlocked.Increment(ref _positionLineDraws);
    }

    public void SwitchRedrawn() => ViewDrawn();

    public void RestoreView() => ViewOverlay = null;

    public void ViewDrawn()
    {
        // A blank asked for before this frame carries over as a blanked box, except while the
        // overland view is shown.
        if (ViewBlanked && !Overland.Shown(_memory()))
            ViewBoxBlank = true;
        ViewBlanked = false;
        ViewOverlay = null;
    }

    public int ChooseEncounterAction(EncounterMenuKind kind, string text, int distance)
    {
        if (text != null)
            Text.Print(text, true, 10);
        var words = Resources.Texts.Words(kind == EncounterMenuKind.Distant ? Msg.EncounterMenuAdvance : Msg.EncounterMenuParley);
        return Choose(null, words, animates: CloseUpAnimates);
    }

    public void ShowEncounterMessage(EncounterMessage message)
    {
        Text.Print(Resources.Texts[message == EncounterMessage.BothSidesWait ? Msg.BothSidesWait : Msg.MonstersFlee], true, 10);
        _runner.Ask(new DelayRequest(TimeSpan.FromMilliseconds(900)));
    }

    public int ChooseParleyAttitude() => Choose(null, Resources.Texts.Words(Msg.ParleyAttitudes));

    public void LoadCombatIcon(byte picture, int slot) =>
        FightView.IconPictures[slot] = picture | ((Game()?.Memory.Disk ?? 0) << 8);

    public void Fight(EncounterState state) =>
        Acknowledge($"A FIGHT WITH {state.Monsters.Count} CREATURES. THE FIGHT IS NOT IN THIS BUILD YET: IT COUNTS AS WON.");

    public IEnumerable<EclCharacter> PartyMembers => (Game() is null ? null : _memory().Party?.Members) ?? new List<EclCharacter>();

    public CombatView FightView { get; } = new CombatView();

    public Action<int> PlaySong { get; init; }

    public CombatChooser Chooser => _chooser ??= new CombatChooser(_runner.Ask, FightView)
    {
        Resources = () => Resources,
        Typing = () => _memory().TypesText,
        PortraitsOn = () => CampSettings.Portraits(_memory())
    };

    public void Fight(EncounterState state, GoldBox.Core.Game.Fight fight)
    {
        FightStarting?.Invoke();
        OtherLayout();
        PartyMenuUnder = false;
        // The picture standing when the fight starts is marked as freed, so FramesLoaded no longer
        // treats it as a frame to animate menus over after the fight.
        _freedPicture = ViewPicture;
        int speed = _memory().GameSpeed;
        // Game speeds above 9 reach the fight view as 0. The speed is written back from the fight
        // view afterwards, so a change made during the fight is kept, and so is the 0.
        FightView.Speed = (byte)(speed <= 9 ? speed : 0);
        FightView.Dungeon = _memory().ViewMode == 1;
        PlaySong?.Invoke(2);
        Chooser.BattleBegins();
        Chooser.Attach(fight);
        fight.State.Sound = Sound;
        try
        {
            fight.Run(1000);
        }
        finally
        {
            // The chooser is detached in finally, so a fight that throws still leaves no chooser
            // attached.
            Chooser.Detach(fight);
            _memory().GameSpeed = FightView.Speed;
        }
    }

    public void Loot(EncounterState state, AfterCombatOutcome outcome)
    {
        var trade = Trade(state);
        if (trade == null)
            return;
        OtherLayout();
        Interface = Venue.Loot;
        PartyMenuUnder = false;
        LootDrawn = false;
        var camp = CampContextFor(trade, null);
        // The detect hook and the loot flags are reset in finally, so nothing from this loot
        // screen reaches the next venue.
        trade.LootDetect = spell => CampScreens.LootDetect(camp, spell);
        try
        {
            VenueScreens.Loot(trade, outcome, state.Duel, Game()?.Encounter.NpcsTakingShare ?? new List<EclCharacter>());
        }
        finally
        {
            trade.LootDetect = null;
            Interface = null;
            LootDrawn = false;
            Window = null;
            WindowAfterFight = false;
            ViewOverlay = null;
        }
    }

    public void PartyDestroyed(EncounterState state)
    {
        PlaySong?.Invoke(5);
        var texts = Resources.Texts;
        // The box covers the whole screen area from column 1 to 38 and rows 1 to 22, not only the
        // text window.
        var box = new TextWindow(1, 1, 38, 22);
        string title = texts[Msg.EndTitle];
        // The title is centred on 39 columns: an 11-character title starts at column 14. A long
        // title starts at column 1.
        box.Put(1, Math.Max(1, (39 - title.Length) / 2), title, 15);
        WindowAfterFight = true;
        KeepsCombatRow24 = true;
        TypesInto(box);
        try
        {
            box.PrintIn(2, 5, 37, 22, texts[Msg.MonstersRejoice], true, 10);
            // The rows are handed over again after printing, so the finished text stands while the
            // key is awaited.
            Window = box.WindowLines();
            _runner.Ask(new KeyRequest(texts[Msg.PressAnyKey]) { Original = texts.Raw(Msg.PressAnyKey) });
        }
        finally
        {
            Window = null;
            WindowAfterFight = false;
            KeepsCombatRow24 = false;
        }
    }

    public void DamageReport(EclDamageReport report)
    {
        var texts = Resources.Texts;
        string line = "  " + report.Target.Name + (report.Dies
            ? texts[Msg.DamageDies]
            : texts[Msg.DamageHitFor] + report.Damage.ToString(CultureInfo.InvariantCulture) + texts[Msg.DamagePoints]);
        bool clear = false;
        // Past row 22 the window is full. The cursor returns to row 17 and waits for a key, and
        // the next line clears the window as it prints.
        if (Text.Row > 22)
        {
            Text.MoveTo(Text.Column, 17);
            clear = true;
            _runner.Ask(new KeyRequest(texts[Msg.DamageHitContinue]) { Colour = 15, Original = texts.Raw(Msg.DamageHitContinue), AmigaPen = "keyDamage" });
        }
        Text.MoveTo(38, Text.Row);
        // Only pens 16 to 31 are taken from the Amiga call. Anything else prints in pen 15.
        byte pen = AmigaView.CallPen("damageLine") is int p and >= 16 and <= 31 ? (byte)p : (byte)15;
        Text.Print(line, clear, pen);
    }

    public void DamageApplied(EclCharacter target)
    {
        PositionLineErased = true;
        ReleaseRosterNames();
    }

    public void DamageEnd(bool partyKilled)
    {
        var texts = Resources.Texts;
        if (partyKilled)
        {
            PlaySong?.Invoke(5);
            var box = new TextWindow(1, 1, 38, 22);
            TypesInto(box);
            box.PrintIn(1, 1, 38, 22, texts[Msg.PartyKilled], true, 10);
            Window = box.WindowLines();
            if (AmigaView.PartyKilledHold(AmigaView.On) is { } hold)
            {
                (string, byte)? bottom = _pagePrompted
                    ? ((Resources.PagePrompt ?? "PRESS A KEY").ToUpperInvariant(), (byte)13)
                    : null;
                _runner.Ask(new DelayRequest(hold) { BottomLine = bottom });
            }
        }
        try
        {
            _runner.Ask(new KeyRequest(texts[Msg.DamageContinue]) { Colour = 15, Original = texts.Raw(Msg.DamageContinue), AmigaPen = "keyDamage" });
        }
        finally
        {
            Window = null;
            // The page prompt is forgotten in finally, whether or not the key ask completes.
            _pagePrompted = false;
        }
    }

    public void Shop(EncounterState state) => InVenue(state, VenueScreens.Shop);

    public void Temple(EncounterState state) => InVenue(state, VenueScreens.Temple);

    private void InVenue(EncounterState state, Action<TradeContext> screen)
    {
        var trade = Trade(state);
        if (trade == null)
            return;
        OtherLayout();
        // Interface is set before VenueDrawn, so the redraw sees the shop. Temples also count as
        // Venue.Shop.
        Interface = Venue.Shop;
        VenueDrawn();
        try
        {
            screen(trade);
        }
        finally
        {
            Interface = null;
            VenuePictureOver = false;
            ViewOverlay = null;
        }
    }

    public IReadOnlyList<WindowLine> Window { get; set; }

    public ListRequest PageUnder { get; set; }

    public bool PageUnderBox { get; set; } = true;

    public bool PageUnderBare { get; set; }

    public bool TextBoxFramed { get; set; }

    public bool PositionLineHeld { get; set; }

    public bool WindowAfterFight { get; set; }

    public bool KeepsCombatRow24 { get; private set; }

    public Venue? Interface { get; private set; }

    internal static (string, string) ListWords(CombatText text)
    {
        var words = text.Words(CombatMsg.AimNextPrevManual);
        return (words.ElementAtOrDefault(0) ?? "NEXT", words.ElementAtOrDefault(1) ?? "PREV");
    }

    /// <summary>
    /// The screens' view of the party and this player, null while there is no party.
    /// </summary>
    internal TradeContext Trade(EncounterState state)
    {
        var party = _memory().Party;
        if (party == null)
            return null;
        var game = Game();
        TradeContext trade = null;
        // The variable is declared as null first so the ShowMemorised lambda captures it and sees
        // the finished context when it is called later.
        trade = new TradeContext
        {
            Dialog = Dialog,
            ShowMemorised = () => CampScreens.ShowMemorised(CampContextFor(trade, null)),
            ShowWindow = w =>
            {
                Window = w;
                if (w == null)
                    WindowAfterFight = KeepsCombatRow24 = false;
            },
            TypesInto = box =>
            {
                WindowAfterFight = true;
                KeepsCombatRow24 = true;
                TypesInto(box);
            },
            ShowPageUnder = p =>
            {
                PageUnder = p;
                PageUnderBox = true;
                PageUnderBare = false;
            },
            ShowPageAlone = p =>
            {
                PageUnder = p;
                PageUnderBox = false;
                PageUnderBare = false;
            },
            ShowPageBare = p =>
            {
                PageUnder = p;
                PageUnderBox = true;
                PageUnderBare = true;
            },
            FrameTextBox = on =>
            {
                TextBoxFramed = on;
                Text.DropFrameSpill();
                // Framing ends a bare page. Unframing brings the position line back.
                if (on)
                    PageUnderBare = false;
                else
                    PositionLineErased = false;
            },
            HoldRosterName = HoldRosterName,
            RosterDrawn = ReleaseRosterNames,
            VenueRedrawn = VenueDrawn,
            RosterDrawnLit = ReleaseRosterNamesLit,
            HoldPositionLine = on =>
            {
                PositionLineHeld = on;
                if (!on)
                    PositionLineNow();
            },
            Text = Resources.Texts,
            CombatTexts = Resources.CombatTexts,
            ListWords = ListWords(Resources.CombatTexts),
            Party = party,
            Pool = state?.Money ?? new uint[7],
            Treasure = state?.TreasureItems ?? new List<byte[]>(),
            Random = n => game != null ? game.Rng.Next((ushort)n) : 0,
            Word = Resources.ItemWord,
            IsScroll = Resources.IsScroll,
            ItemTypes = Resources.ItemTypes,
            TempleNames = Resources.TempleNames,
            Training = Resources.Training,
            Effects = game?.OutsideEffects,
            ItemEffects = () => CampEffects(party),
            Halt = Halt,
            ViewPage = ViewPage,
            ItemsPage = ItemsPage,
            ItemsFrameDrawn = () => ItemsFrame?.Invoke(),
            TalkOverItemsPage = on => ItemsTalk?.Invoke(on ? Text : null),
            FrameOverItemsPage = on => ItemsTalkFramed?.Invoke(on),
            Coins = Coins,
            Memory = _memory(),
            PickMenu = Resources.TargetMenu,
            InterfaceRedraw = () =>
            {
                // Outside a venue the whole interface is redrawn. Inside one only the text, the
                // frame flag and the roster names are reset.
                if (Interface == null)
                {
                    DrawInterface();
                    return;
                }
                Text.Clear();
                TextBoxFramed = false;
                ReleaseRosterNames();
            }
        };
        return trade;
    }

    public Func<EclCharacter, IReadOnlyList<ItemsEntry>, int, Func<byte[], string>, ListAnswer> ItemsPage { get; set; }

    public Action ItemsFrame { get; set; }

    public Func<EclCharacter, IReadOnlyList<int>, CoinTexts, (int, ushort)?> Coins { get; set; }

    public Action<TextWindow> ItemsTalk { get; set; }

    public Action<bool> ItemsTalkFramed { get; set; }

    public Func<EclCharacter, IReadOnlyList<ViewEntry>, int> ViewPage { get; set; }

    public ProgramHaltException Halted { get; set; }

    /// <summary>
    /// The original program halts with a run-time error here: the player is told and the game quits.
    /// </summary>
    public void Halt(ProgramHaltException e)
    {
        Halted = e;
        Log.Add($"program halt: run-time error {e.Code} ({e.Message})");
        Console.Error.WriteLine($"game logic: the original program halts here with run-time error {e.Code}: {e.Message}");
        PrintAtOnce(HaltNotice(e));
        _runner.Ask(new KeyRequest(null));
        // With no Quit set, the game goes on after the key.
        Quit?.Invoke();
    }

    public static string HaltNotice(ProgramHaltException e) =>
        "RUN-TIME ERROR " + e.Code.ToString(CultureInfo.InvariantCulture) + ": THE ORIGINAL GAME QUITS TO DOS HERE. THE GAME IS OVER.";

    public DoorAction? ChooseDoorAction(DoorBarrier barrier, IReadOnlyList<DoorAction> choices)
    {
        var items = choices.Select(c => c.ToString().ToUpperInvariant()).Append("EXIT").ToList();
        // EXIT is always the last item and is the cancel answer. It, and any pick outside the real
        // choices, gives null.
        int picked = Choose(barrier == DoorBarrier.Barred ? "A BARRED DOOR." : "A LOCKED DOOR.", items, cancel: items.Count - 1);
        if (picked < 0 || picked >= choices.Count)
            return null;
        return choices[picked];
    }

    public void Bump() => Sound.Cue(SoundCue.Bump);

    public void Message(AreaMessage message) =>
        Flash(Resources.Texts[message == AreaMessage.RiverBlocks ? Msg.RiverBlocks : Msg.NoAreaMapHere], 14);

    /// <summary>
    /// A line shown on the bottom row for the message hold of the game speed.
    /// </summary>
    public void Flash(string text, byte colour)
    {
        var pause = AmigaView.MessagePause(_memory().GameSpeed);
        // At a speed whose pause is zero, the line is never shown.
        if (pause.Ticks > 0)
            _runner.Ask(new DelayRequest(pause) { BottomLine = (text, colour) });
    }

    /// <summary>
    /// Without a game, one camp state is kept for the life of this player.
    /// </summary>
    public CampState CampState => Game()?.Camp ?? _noGameCamp;

    public QolSaveSections Qol { get; } = new QolSaveSections();

    public CampCareOptions CampCare { get; set; } = new CampCareOptions();

    public EffectHandlers CampEffects(EclParty party)
    {
        var game = Game();
        Func<ushort, ushort> random = n => game != null ? game.Rng.Next(n) : (ushort)0;
        var kit = game?.Kit;
        var effects = new EffectHandlers(random, kit?.Names)
        {
            List = () => party.Members,
            CurrentCharacter = () => party.Current
        };
        effects.ExperienceTable = kit?.Experience;
        FightKit.WireLevels(effects, kit?.LevelTables);
        return effects;
    }

    /// <summary>
    /// Shows the game's outside effects as they happen, once per game.
    /// </summary>
    public void ShowOutsideEffects(PorGame g)
    {
        // Once per game, so the event handler is never added twice.
        if (!_effectsShown.Add(g))
            return;
        var shown = new OutsideEffectMessages(Text, _runner.Ask, () => _memory().GameSpeed, Resources.CombatTexts, () => false,
            cue => Sound.Cue(cue), null, HoldRosterName, ReleaseRosterNames);
        g.OutsideEffects.Event += (c, e) => shown.Show(c, e, g.OutsideEffects);
        FollowInterface(g);
    }

    private EclCharacter ShownCurrent()
    {
        var party = _memory().Party;
        // After the script has changed the party, its selected member is shown in place of
        // Current.
        if (party is { ChangedByScript: true, Selected: { } selected })
            return selected;
        return _memory().Party?.Current;
    }

    public void HoldRosterName(EclCharacter c)
    {
        lock (_rosterHeld)
            _rosterHeld.Add(c);
    }

    public void ReleaseRosterNames() => DrawRoster(false, null);

    public void ReleaseRosterNamesLit(EclCharacter lit) => DrawRoster(true, lit);

    public bool RosterLitOverride(out EclCharacter lit)
    {
        lock (_rosterHeld)
        {
            lit = _rosterLit;
            return _rosterLitSet;
        }
    }

    /// <summary>
    /// The roster is drawn again: held names are released and the members as drawn are kept.
    /// </summary>
    private void DrawRoster(bool litSet, EclCharacter lit)
    {
        // The snapshot is built outside the lock and swapped in under it. If building it throws
        // InvalidOperationException, the held names and the previous snapshot stay as they were.
        Dictionary<EclCharacter, EclCharacter> drawn = null;
        EclCharacter current = null;
        try
        {
            var party = _memory().Party;
            if (party != null)
            {
                // Keys compare by reference, so two members with equal values stay separate
                // entries.
                drawn = new Dictionary<EclCharacter, EclCharacter>(ReferenceEqualityComparer.Instance);
                foreach (var member in party.Members.ToArray())
                    drawn[member] = new EclCharacter(member.Record, member.Record.Length, null);
                current = ShownCurrent();
            }
        }
        catch (InvalidOperationException)
        {
            return;
        }
        // _rosterHeld is the lock for every roster field, not only the held set.
        lock (_rosterHeld)
        {
            _rosterHeld.Clear();
            _rosterDrawn = drawn;
            _rosterDrawnCurrent = current;
            _rosterLitSet = litSet;
            _rosterLit = lit;
        }
    }

    public bool RosterNameHeld(EclCharacter c)
    {
        lock (_rosterHeld)
            return _rosterHeld.Count > 0 && _rosterHeld.Contains(c);
    }

    public EclCharacter RosterAsDrawn(EclCharacter c)
    {
        // With no snapshot, or a character not in it, the live character is returned.
        lock (_rosterHeld)
            return _rosterDrawn != null && _rosterDrawn.TryGetValue(c, out var drawn) ? drawn : c;
    }

    public void ReleaseRosterNamesIfPicked(EclCharacter current)
    {
        bool release;
        // The roster is redrawn only when nothing was drawn yet or the current member differs from
        // the one drawn.
        lock (_rosterHeld)
            release = _rosterDrawn == null || !ReferenceEquals(current, _rosterDrawnCurrent);
        if (release)
            ReleaseRosterNames();
    }

    public string SaveFolder { get; set; }

    public Action Quit { get; set; }

    public Action<EclCharacter> IconEditor { get; set; }

    /// <summary>
    /// The camp, with its song and the exploring interface state; true when the camp asks to leave.
    /// </summary>
    public bool Camp()
    {
        var trade = Trade(Game()?.Encounter.State);
        if (trade == null)
            return false;
        var before = Interface;
        OtherLayout();
        Interface = Venue.Camp;
        var memory = _memory();
        // The previous venue and interface state are put back in finally, and the song is stopped,
        // even when the camp throws.
        byte state = memory.InterfaceState;
        memory.InterfaceState = 2;
        try
        {
            PlaySong?.Invoke(1);
            var camp = CampContextFor(trade, null);
            trade.UseItem = (who, item) => CampScreens.UseItem(camp, who, item);
            return VenueScreens.Camp(camp, Resources.CampMenu);
        }
        finally
        {
            PlaySong?.Invoke(0);
            Interface = before;
            memory.InterfaceState = state;
        }
    }

    public void View()
    {
        var trade = Trade(Game()?.Encounter.State);
        if (trade == null)
            return;
        var camp = CampContextFor(trade, DrawInterface);
        trade.UseItem = (who, item) => CampScreens.UseItem(camp, who, item);
        CharacterView.Run(trade, Venue.Explore, null);
        DrawInterface();
    }

    public void Cast()
    {
        var trade = Trade(Game()?.Encounter.State);
        if (trade == null)
            return;
        CampScreens.CastMenu(CampContextFor(trade, DrawInterface));
    }

    private CampContext CampContextFor(TradeContext t, Action interfaceRedraw = null)
    {
        var memory = _memory();
        var game = Game();
        Func<ushort, ushort> random = n => game != null ? game.Rng.Next(n) : (ushort)0;
        var table = Resources.Spells ?? new SpellTable(new Dictionary<int, SpellInfo>());
        var spells = new CampSpells(table, it =>
        {
            int slot = Resources.ItemSlot(it);
            // Items in slots 11 to 13 count as spell items.
            return slot > 10 && slot < 14;
        });
        var effects = CampEffects(t.Party);
        var state = CampState;
        var rest = new CampRest(memory, state, spells, random,
            (c, e) => effects.RemoveEffect(c, e[0], e),
            c => effects.RestoreHitPoints(c, 1, false));
        var camp = new CampContext { Trade = t, State = state, Spells = spells, Rest = rest, Memory = memory };
        // With no spell table there is no casting. The table built above only fills the spell
        // list.
        camp.Cast = Resources.Spells == null ? null : new CampCast(new FightSpells(table, effects, random) { Globals = memory.SpellGlobals }, t.Party);
        camp.Resources = Resources;
        camp.Save = SaveGame;
        camp.Saves = Saves;
        camp.Quit = Quit;
        var edit = IconEditor;
        camp.EditIcon = edit != null
            ? c =>
            {
                edit(c);
                // The loop is told once the editor returns.
                game?.Loop.IconEditorDone();
            }
            : null;
        camp.Effects = effects;
        camp.Cue = cue => Sound.Cue(cue);
        camp.InterfaceRedraw = interfaceRedraw;
        camp.Care = CampCare;
        camp.Fix = new CampFix(rest, random, (c, n) => effects.RestoreHitPoints(c, n, false))
        {
            Pools = () => CampCare.FixPools(),
            Effects = effects
        };
        return camp;
    }

    public string SaveGame(char letter) => SaveGame(letter, 2);

    /// <summary>
    /// Saves the running game to the slot <paramref name="letter"/>; null when saved, else the
    /// message to show.
    /// </summary>
    public string SaveGame(char letter, byte interfaceState)
    {
        EclParty party;
        // SaveFolder, a party and a game are all needed, or the save is refused with a message.
        if (SaveFolder == null || (party = _memory().Party) == null || Game() == null)
            return "NO SAVE FOLDER.";
        var memory = _memory();
        AmigaView.SaveNames(party.Members);
        Game().Art.WallCache.WriteTo(memory);
        // Unlike SaveSnapshot, these changes to live memory stay after the save.
        memory.MenuAnimates = memory.Read(0x4AFF) != 0;
        try
        {
            byte[] original = PorSaveGame.Build(memory, party.Members.Count, SaveBook.BuildLetter(letter), interfaceState);
            var content = Game().Content;
            var save = SaveBook.Finish(PorEngineSave.FromOriginal(original, party, PorEngineSave.Identity(content), content.LoadBlock, content.VmProfile), letter);
            // The save kind is recorded before the write. Interface state 0 is a hall save;
            // anything else is a camp save.
            BeginSave(letter, interfaceState == 0 ? "hall" : "camp");
            var qol = Game().Qol;
            if (qol != null)
                save = qol.Attach(save);
            string path = WriteSave(letter, save);
            Log.Add($"saved slot {letter} to {path}");
            GameSaved?.Invoke(party);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "SAVE FAILED: " + e.Message;
        }
    }

    /// <summary>
    /// Saves the party from the party menu, from the loaded game or as an unstarted one.
    /// </summary>
    public string SaveAtPartyMenu(char letter, EclParty party, IGameContent content, PorGame loaded = null)
    {
        if (SaveFolder == null)
            return "NO SAVE FOLDER.";
        AmigaView.SaveNames(party.Members);
        try
        {
            char built = SaveBook.BuildLetter(letter);
            var save = SaveBook.Finish(loaded != null ? loaded.SaveAtPartyMenu(party, built) : PorGame.UnstartedSave(content, party, built), letter);
            BeginSave(letter, "menu");
            var qol = Qol;
            // Party-menu saves attach this player's own sections, not those of a game.
            if (qol != null)
                save = qol.Attach(save);
            string path = WriteSave(letter, save);
            Log.Add($"saved slot {letter} (party menu) to {path}");
            GameSaved?.Invoke(party);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return "SAVE FAILED: " + e.Message;
        }
    }

    public Action<EclParty> GameSaved { get; set; }

    public bool Camping => Interface == Venue.Camp;

    public SaveBook Saves { get; set; }

    public Autosave Autosaves { get; set; }

    public Action FightStarting { get; set; }

    public void CommandPrompt(PorGame game) => Autosaves?.Prompt(this, game);

    public bool SaveAnywhereOn => Saves?.Settings.SaveAnywhere ?? false;

    private void BeginSave(char letter, string kind)
    {
        var saves = Saves;
        if (saves != null)
            saves.Writing = (letter, saves.Anywhere ? "anywhere" : kind);
    }

    private string WriteSave(char letter, EngineSaveDocument save)
    {
        var saves = Saves;
        if (saves != null)
            return saves.Write(letter, save);
        // Without a save book the file goes straight into SaveFolder, which is created if missing.
        Directory.CreateDirectory(SaveFolder);
        string path = Path.Combine(SaveFolder, PorEngineSave.FileName(letter));
        PorEngineSave.Write(path, save);
        return path;
    }

    /// <summary>
    /// The save screen opened wherever the party stands, when the setting allows it.
    /// </summary>
    public void SaveAnywhere()
    {
        // SaveAnywhereOn is false while Saves is null, so Saves is set from here on.
        if (!SaveAnywhereOn)
            return;
        var trade = Trade(Game()?.Encounter.State);
        if (trade == null)
            return;
        var camp = CampContextFor(trade, DrawInterface);
        var game = Game();
        // The previous script is stored in memory before the save screen, so a save made there
        // records it.
        if (game != null)
            game.Memory.Write(0x49F2, game.Loop.PreviousScriptAtRead);
        Saves.Anywhere = true;
        try
        {
            CampScreens.Save(camp);
        }
        finally
        {
            // The flag is reset in finally, so later saves are not marked as made anywhere.
            Saves.Anywhere = false;
        }
        DrawInterface();
    }

    /// <summary>
    /// The running game as a save image and a copy of the party, leaving the game's memory as
    /// it was; null while there is no party.
    /// </summary>
    public (byte[], EclParty)? SaveSnapshot(char slot)
    {
        var game = Game();
        var memory = game?.Memory;
        var party = memory?.Party;
        if (party == null)
            return null;
        // Build and the writes below may change these cells and values. They are copied here and
        // put back in the finally block so the running game goes on as it was.
        ushort[] cells4900 = memory.Cells4900.ToArray();
        ushort[] cells6B00 = memory.Cells6B00.ToArray();
        byte disk = memory.Disk;
        byte previousDisk = memory.PreviousDisk;
        bool animates = memory.MenuAnimates;
        byte[] original;
        try
        {
            memory.Write(0x49F2, game.Loop.PreviousScriptAtRead);
            game.Art.WallCache.WriteTo(memory);
            original = PorSaveGame.Build(memory, party.Members.Count, SaveBook.BuildLetter(slot), 2);
        }
        finally
        {
            cells4900.CopyTo(memory.Cells4900);
            cells6B00.CopyTo(memory.Cells6B00);
            memory.Disk = disk;
            memory.PreviousDisk = previousDisk;
            memory.MenuAnimates = animates;
        }
        var copy = new EclParty();
        foreach (var member in party.Members)
        {
            // Record, items and effects are copied with ToArray, so later play cannot change the
            // snapshot before it is written.
            var clone = new EclCharacter(member.Record.ToArray(), member.Record.Length, null);
            foreach (var item in member.Items)
                clone.Items.Add(item.ToArray());
            foreach (var effect in member.Effects)
                clone.Effects.Add(effect.ToArray());
            if (AmigaView.On)
                clone.Name = AmigaView.SavedName(clone.Name);
            copy.Members.Add(clone);
        }
        copy.CurrentIndex = party.CurrentIndex;
        return (original, copy);
    }

    /// <summary>
    /// Writes a snapshot to an autosave slot; the path written, or null.
    /// </summary>
    public string WriteAutosave((byte[], EclParty) snapshot, char slot, string kind)
    {
        var saves = Saves;
        var game = Game();
        if (saves == null || game == null)
            return null;
        try
        {
            var content = game.Content;
            var save = SaveBook.Finish(PorEngineSave.FromOriginal(snapshot.Item1, snapshot.Item2, PorEngineSave.Identity(content), content.LoadBlock, content.VmProfile), slot);
            saves.Writing = (slot, kind);
            var qol = game.Qol;
            if (qol != null)
                save = qol.Attach(save);
            string path = saves.Write(slot, save);
            Log.Add($"autosave {slot} ({kind}) to {path}");
            return path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("autosave: " + e.Message);
            return null;
        }
    }

    public static readonly TimeSpan RecoveryFrame = TimeSpan.FromMilliseconds(510);

    public static readonly TimeSpan RecoveryLastPass = TimeSpan.FromMilliseconds(410);
}
