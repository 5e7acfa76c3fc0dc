using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Data;

namespace GoldBox.Client.Play;

/// <summary>The screen combat writes to: the view over the combat map, the cursor and markers on it,
/// and a window where the shown character's lines and the messages are drawn.</summary>
public sealed class CombatView
{
    public const int ViewSquares = 7;
    public const int PanelLeft = 23, PanelRight = 38, PanelBottom = 21;
    public const int MessageTop = 10;

    /// <summary>The fight on this screen; nothing of the view applies without one.</summary>
    public Fight? Fight { get; set; }

    public bool Active => Fight != null;
    public CombatMode Mode { get; set; }
    public EclCharacter? Current { get; set; }
    /// <summary>What is drawn in the window.</summary>
    public EclCharacter? Shown { get; set; }
    public int ViewX { get; set; }
    public int ViewY { get; set; }
    public (int X, int Y)? Cursor { get; set; }
    /// <summary>Whether the cursor has been drawn over; the next copy clears it.</summary>
    public bool CursorDrawnOver { get; set; }
    /// <summary>The last square struck.</summary>
    public (int X, int Y)? HitMarker { get; set; }
    /// <summary>A spell's last effect where it struck.</summary>
    public (int x, int y, int element, bool bless)? Flash { get; set; }
    /// <summary>A spell's last glyph in its flight.</summary>
    public (int x, int y, int element, bool bless)? Flying { get; set; }
    /// <summary>The character whose lines are on screen, with the name colour and hit points they
    /// were drawn with.</summary>
    public (EclCharacter c, byte colour, int hp)? ShownLines { get; set; }
    /// <summary>The armour class and weapon the shown character's lines were drawn with.</summary>
    public (EclCharacter c, byte armour, byte[]? weapon)? ShownGear { get; set; }
    public void ShowLines(EclCharacter c)
    {
        Shown = c;
        ShownLines = (c, CombatChooser.NameColour(c), c[FightRules.Hp]);
        var f = Fight;
        // Without a fight there is no item list, so no weapon is recorded.
        var gear = f == null ? null : FightRules.Equipment(c, f.Items)[0];
        // The weapon bytes are cloned, so later changes to the item leave the recorded copy as
        // drawn.
        ShownGear = (c, c[FightRules.Ac], gear == null ? null : (byte[])gear.Clone());
        ShownStatus = (c, c[FightRules.InPlay], c[FightRules.Status],
            FightRules.IsHelpless(c), Enumerable.Range(0, 22).Select(Panel.RowClears).ToArray());
    }
    public (EclCharacter c, byte inPlay, byte status, bool helpless, int[] rows)? ShownStatus { get; set; }
    /// <summary>The ground held under map cells; null while none is held.</summary>
    public Dictionary<(int, int), byte>? HeldGround { get; set; }
    /// <summary>A cut of the window is about to be copied away: a cursor drawn over is dropped, and the
    /// cells whose ground was drawn over release their held ground.</summary>
    public void Copied()
    {
        if (CursorDrawnOver)
        {
            Cursor = null;
            CursorDrawnOver = false;
        }
        if (GroundDrawnOver.Count > 0)
        {
            // The set is passed while still full, so it is cleared only afterwards.
            GroundRedrawn(GroundDrawnOver);
            GroundDrawnOver.Clear();
        }
    }
    public void GroundRedrawn(IEnumerable<(int x, int y)> cells)
    {
        if (HeldGround == null) return;
        foreach (var k in cells) HeldGround.Remove(k);
        // Null is set back once the last cell goes, which keeps HeldGround null whenever nothing
        // is held.
        if (HeldGround.Count == 0) HeldGround = null;
    }
    /// <summary>Which weapon the player last struck with.</summary>
    public int? WeaponTyped { get; set; }
    /// <summary>The status line's text.</summary>
    public string? StatusLine { get; set; }
    /// <summary>What the prompt row asks; each line written counts as a write of that row.</summary>
    public string? MovePrompt
    {
        get => _movePrompt;
        set
        {
            _movePrompt = value;
            // Setting null writes nothing, so it is not counted.
            if (value != null) Row24Written();
        }
    }
    private string? _movePrompt;
    /// <summary>Every prompt-row line written so far.</summary>
    public int Row24Writes { get; private set; }
    public void Row24Written() => Row24Writes++;
    public byte Speed { get; set; }
    public CombatPage? Page { get; set; }
    /// <summary>A picked item's effect, shown when it is drawn into the window.</summary>
    public TextWindow? ItemEffectText { get; set; }
    /// <summary>A notice left on the prompt row until it is cleared.</summary>
    public string? PageMessage
    {
        get => _pageMessage;
        set
        {
            // A clear counts only when a notice was up. Replacing one notice with another counts
            // as a write, not a clear.
            if (value == null && _pageMessage != null) Row24Clears++;
            _pageMessage = value;
            if (value != null) Row24Written();
        }
    }
    private string? _pageMessage;
    /// <summary>Every clear of a notice on the prompt row so far.</summary>
    public int Row24Clears { get; private set; }
    public ListRequest? KeptList { get; set; }

    /// <summary>Whether a square sits in view.</summary>
    public bool InView(int x, int y)
    {
        int dx = x - ViewX, dy = y - ViewY;
        // The view covers ViewX..ViewX+6 and ViewY..ViewY+6.
        return dx is >= 0 and < ViewSquares && dy is >= 0 and < ViewSquares;
    }

    /// <summary>Moves the view towards a square that lies farther than delta from its centre (255 always
    /// moves it), bounded by the map; false when the view stays.</summary>
    public bool Rebuild(int x, int y, int delta)
    {
        // The view is 7 squares wide, so its centre sits 3 squares in from ViewX and ViewY. A
        // delta of 255 is treated as 0 and skips the in-range test, so the view always moves.
        int center = ViewX + 3, middle = ViewY + 3;
        int d = delta == 255 ? 0 : delta;
        int l = center - d, r = center + d, t = middle - d, b = middle + d;
        if (delta != 255 && x >= l && x <= r && y >= t && y <= b) return false;
        // The centre is walked until it reaches the square, not just its edge. It stops at 3 and
        // 46, which keeps ViewX within 0..43 so the view ends by column 49. For example, ViewX 10
        // and delta 2 with x 20 gives ViewX 17.
        if (x < l)
            for (; x < center && center > 3; center--) { }
        else if (x > r)
            for (; x > center && center < 46; center++) { }
        // The bottom stop of 21 keeps the view's last row at 24 or above.
        if (y < t)
            for (; y < middle && middle > 3; middle--) { }
        else if (y > b)
            for (; y > middle && middle < 21; middle++) { }
        ViewX = center - 3;
        ViewY = middle - 3;
        // This is true even when the bounds left the view where it was.
        return true;
    }
    /// <summary>Follows a step from a square in the given direction: the view moves when the step leaves
    /// its bounds, the square's character is no longer attacked, and with a cursor size the cursor is
    /// placed on the step's square.</summary>
    public void Scroll(int x, int y, int delta, int dir = 8, int? cursorSize = null)
    {
        int nx = x + CombatTables.DirDx[dir], ny = y + CombatTables.DirDy[dir];
        // Drawn-over cursor and ground are released first, before the view can change.
        Copied();
        if (Rebuild(nx, ny, delta))
        {
            // When the view moves, everything held against the old view is dropped.
            HeldGround = null;
            Cursor = null;
            Attacking.Clear();
        }
        else GroundRedrawn([(x, y)]);
        if (Fight?.Map is CombatMap m && m.At(x, y) is { } on) Attacking.Remove(on);
        if (Cursor is var sp && sp == (x, y)) Cursor = null;
        if (cursorSize != null)
        {
            // The cursor is clamped to the map, 0..49 by 0..24.
            Cursor = (Math.Clamp(nx, 0, 49), Math.Clamp(ny, 0, 24));
            CursorSize = cursorSize.Value;
        }
    }
    /// <summary>
    /// With delta 0, any square that is not the exact centre moves the view.
    /// </summary>
    public void Center(int x, int y) => Scroll(x, y, 0);
    /// <summary>Resets the view once a fight is over.</summary>
    public void Clear()
    {
        Fight = null;
        Current = Shown = null;
        HitMarker = Cursor = null;
        CursorDrawnOver = false;
        HeldGround = null;
        GroundDrawnOver.Clear();
        HitMarkerSize = 1;
        Flash = null;
        Flying = null;
        CursorSize = 1;
        Attacking.Clear();
        Panel.Clear();
        StatusLine = null;
        // Both prompt-row counters carry over between fights. Nulling a notice here still counts
        // as a clear.
        MovePrompt = null;
        Page = null;
        ItemEffectText = null;
        PageMessage = null;
        KeptList = null;
        Mode = CombatMode.Watch;
    }
    public int CursorSize { get; set; } = 1;
    public int HitMarkerSize { get; set; } = 1;

    /// <summary>Who is being attacked.</summary>
    public HashSet<EclCharacter> Attacking { get; } = new(ReferenceEqualityComparer.Instance);

    /// <summary>Cells whose ground has been drawn over; released at the next copy.</summary>
    public HashSet<(int, int)> GroundDrawnOver { get; } = new();
    public Dictionary<int, int> IconPictures { get; } = new();
    /// <summary>The window where the shown character's lines are drawn.</summary>
    public TextWindow Panel { get; } = new(PanelLeft, 1, PanelRight, PanelBottom);
    public bool Dungeon { get; set; } = true;
}
