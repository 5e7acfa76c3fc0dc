using GoldBox.Client.Play;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using static GoldBox.Client.Play.CreatureFacts;

namespace GoldBox.Client.Screens;

/// <summary>
/// A 128 by 200 pixel panel: 16 columns by 25 text rows. Row 0 is the header and each member takes
/// 3 rows, so 8 members end on row 24.
/// </summary>
public sealed class PartyHud(
    Func<TextFont?> font, Func<bool> on, Func<IReadOnlyList<EclCharacter>> members,
    Func<ClientResources?> resources, Func<EclCharacter?>? current = null)
{
    private IndexedFrame? _frame;

    public const int Columns = 16;
    public const int RowsPerMember = 3;
    public const int MaxMembers = 8;

    public IndexedFrame? Picture()
    {
        if (!Shown)
        {
            return null;
        }
        // The frame is made once and redrawn on each call.
        _frame ??= new IndexedFrame(Width, Height);
        Draw(_frame);
        return _frame;
    }

    public int Width => 128;
    public int Height => 200;

    public bool Shown => on() && font() is not null && members().Count > 0;

    // What takes the cards' place: the menu's own picked party when a
    // menu is open (a menu can outlive the session it was opened over,
    // and then it is the menu's characters being seen, not the game's),
    // else the game's party while it is being played.
    public static IReadOnlyList<EclCharacter> PartyShown(
        EclParty? menuParty, EclParty? gameParty, Fight? fight) =>
        menuParty is null ? PartySide(gameParty, fight) : PartySide(menuParty, null);

    /// <summary>
    /// Drops anyone the fight lists as not of the party, then keeps at most 8.
    /// </summary>
    public static IReadOnlyList<EclCharacter> PartySide(EclParty? party, Fight? fight) =>
        party is null ? []
        : [.. party.Members
            .Where(c => fight is null || !fight.Encounter.NotParty.Contains(c))
            .Take(MaxMembers)];

    public void Draw(IndexedFrame f)
    {
        f.Clear(0);
        var tf = font();
        if (tf is null)
        {
            return;
        }
        var party = members();
        var training = resources()?.Training;
        Chrome.Text(f, tf, 0, 0, "PARTY", 7);
        // members() may return more than 8, so the loop caps it again.
        for (var i = 0; i < party.Count && i < MaxMembers; i++)
        {
            DrawMember(f, tf, party[i], 1 + i * RowsPerMember, training,
                ReferenceEquals(party[i], current?.Invoke()));
        }
    }

    /// <summary>
    /// Invariant culture keeps digits the same in every locale.
    /// </summary>
    private static string N(int v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Below half of max gives 14 and below a quarter gives 12. With max 40, hp 19 gives 14 and hp
    /// 9 gives 12. A max of 0 or less always gives 10.
    /// </summary>
    public static byte BarColour(int hp, int max)
    {
        if (max > 0 && hp * 2 < max)
        {
            return hp * 4 < max ? (byte)12 : (byte)14;
        }
        return 10;
    }

    // How much is left before the next level: TRAIN when a training is
    // waiting or already owed, MAX when there is no level to reach,
    // blank without the training tables.
    public static string XpText(EclCharacter c, TrainingTables? t)
    {
        if (t is null)
        {
            return "";
        }
        var next = NextLevel.Of(c, t);
        return next.Needed switch
        {
            null => "MAX",
            <= 0 => "TRAIN",
            int n => "NEXT " + N(n),
        };
    }

    // The level, and the class's limit where there is one.
    // Blank when the class has no ruling.
    public static string LevelText(EclCharacter c, TrainingTables? t)
    {
        if (t is null)
        {
            return "";
        }
        var next = NextLevel.Of(c, t);
        return next.Class >= 0
            ? "L" + N(next.Level) + (next.Limit is { } limit ? "/" + N(limit) : "")
            : "";
    }

    private static void DrawMember(IndexedFrame f, TextFont tf, EclCharacter c, int row,
        TrainingTables? t, bool isCurrent)
    {
        // Colours for a character's card: bright white on the one taking
        // the next decision, red for the dead, cyan otherwise.
        var dead = c[InPlay] == 0;
        var colour = dead ? (byte)12
            : isCurrent ? (byte)15
            : (byte)11;
        // The name takes columns 0 to 10. D is at 11, the granted count at 12 and 13, the expired
        // count at 14 and 15. Capping counts at 9 keeps each to one digit.
        Chrome.Text(f, tf, 0, row, Fit(c.Name, 11), colour);
        // The drain keeps its own mark, just after the name.
        if (Drained(c) > 0)
        {
            Chrome.Text(f, tf, 11, row, "D", 13);
        }
        // The effect run: how many are granted and how many have run out.
        var (granted, gone) = EffectLabels.Count(c);
        if (granted > 0)
        {
            Chrome.Text(f, tf, 12, row,
                "+" + N(Math.Min(granted, 9)), 10);
        }
        if (gone > 0)
        {
            Chrome.Text(f, tf, 14, row,
                "-" + N(Math.Min(gone, 9)), 12);
        }
        var hp = c[Hp];
        var max = c[HpMax];
        var y = (row + 1) * 8;
        f.FillRect(0, y + 1, 48, 5, 8);
        // Multiplying before dividing keeps precision: hp 10 of 40 fills 12 pixels. Any positive
        // hp shows at least 1 pixel, so hp 1 of 100 is not drawn as empty. hp above max stops at
        // 48.
        var fill = max <= 0 ? 0 : Math.Clamp(hp * 48 / max, hp > 0 ? 1 : 0, 48);
        f.FillRect(0, y + 1, fill, 5, BarColour(hp, max));
        // HP/MAXHP, right-justified beside the bar.
        Chrome.TextRight(f, tf, 15, row + 1, N(hp) + "/" + N(max),
            hp < max ? (byte)14 : (byte)10);
        // What happens next: the experience still to collect, or TRAIN
        // once there is a training waiting or already owed.
        var xp = XpText(c, t);
        Chrome.Text(f, tf, 0, row + 2, Fit(xp, Columns),
            xp == "TRAIN" ? (byte)14 : (byte)7);
        var level = LevelText(c, t);
        // The level is drawn only when it and the xp text leave at least one free column between
        // them. "NEXT 12345" plus "L5/12" uses 15 of 16.
        if (level.Length > 0 && xp.Length + level.Length < Columns)
        {
            Chrome.TextRight(f, tf, 15, row + 2, level, 7);
        }
    }

    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];
}
