using GoldBox.Client.Input;
using GoldBox.Core.Explore;
using GoldBox.Data;
using GoldBox.Data.Games;

namespace GoldBox.Client.Screens;

/// <summary>
/// First launch: no game has been configured yet. Instead of failing, the
/// engine explains what is missing, lets the player pick the game's folder,
/// and hands the chosen folder on.
///
/// It asks for the game's own folder and nothing else: which game a folder
/// holds is read from the files in it.
/// </summary>
public sealed class SetupScreen(IScreenHost host, string problem, string start, Action<string> use) : IScreen
{
    private static readonly string[] Choices = ["CHOOSE THE GAME FOLDER", "QUIT"];
    private const int FirstChoiceRow = 18;

    /// <summary>The font this screen and its folder picker draw with.</summary>
    public static TextFont Font { get; } = MakeFont();
    private int _selected;
    private string _note = "";

    /// <summary>What the screen is saying right now, as it would be drawn.</summary>
    internal string Note => _note;

    private static TextFont MakeFont()
    {
        // 64 glyphs of 8 bytes each: glyph n starts at byte n * 8.
        var glyphs = new byte[64 * 8];
        new byte[] { 0xC0, 0x60, 0x30, 0x18, 0x0C, 0x06, 0x00, 0x00 }.CopyTo(glyphs, 28 * 8);
        glyphs[31 * 8 + 7] = 0xFE;
        return new TextFont(glyphs) { Readable = ReadableFont.Instance };
    }

    /// <summary>Whether the folder holds both START.EXE and GAME.OVR; a folder
    /// that cannot be read does not.</summary>
    public static bool LooksLikeGame(string dir)
    {
        // A missing or unreadable folder reads as not the game; other exceptions pass on.
        try
        {
            // Only files directly in the folder count. Names are upper-cased so the check holds
            // whatever their case on disk.
            var names = Directory.EnumerateFiles(dir).Select(f => Path.GetFileName(f).ToUpperInvariant()).ToHashSet();
            return names.Contains("START.EXE") && names.Contains("GAME.OVR");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    private void Pick(string dir)
    {
        // A null folder is ignored: no note is set and nothing is handed on.
        if (dir is null) { return; }

        // a folder without the game's own files is met with a sentence saying
        // what was expected, not with a bare refusal
        if (!LooksLikeGame(dir))
        {
            _note = $"NO START.EXE AND GAME.OVR IN {FolderBrowser.Shorten(dir, 14)}"; // cannot start
            return;
        }

        // another game is named here; a good folder, or one whose game is
        // simply unknown, passes
        var found = GameDetector.Detect(dir).Game;
        // A game that is not detected (null) passes; only a different known game is refused.
        if (found is not null && found != GameProfiles.Por)
        {
            _note = $"THAT IS {found.Title.ToUpperInvariant()}, NOT POOL OF RADIANCE"; // told why, not turned away
            return;
        }

        // The last refusal is cleared before the folder is handed on.
        _note = "";
        use(dir);
    }

    private void Do()
    {
        if (_selected == 0) // the game folder
        {
            // Pick is the picker's callback; this screen stays beneath the picker.
            host.Push(new FolderPickerScreen(Font, host, start, Pick, "POOL OF RADIANCE (DOS) FOLDER", null, "maps", false, false, null));
            return;
        }

        host.Quit();
    }

    /// <summary>A left click on a choice picks and uses it; a right click cancels.
    /// Anything that is not a choice passes.</summary>
    public GameAction? MapClick(ScreenClick click)
    {
        if (click.Right) { return GameAction.Cancel; }

        // Text rows are 8 pixels tall: row 18 is the first choice and row 19 the second.
        var row = click.Y / 8 - FirstChoiceRow;
        if (row < 0 || row >= Choices.Length) { return null; }

        _selected = row;
        return GameAction.Confirm;
    }

    public void Hover(int x, int y)
    {
        var row = y / 8 - FirstChoiceRow;
        if (row >= 0 && row < Choices.Length) { _selected = row; }
    }

    public void Update(ActionInput input)
    {
        // Cancel quits the program rather than closing the screen.
        if (input.Pressed(GameAction.Cancel)) { host.Quit(); return; }
        // With two choices, up and down both just swap the selection; both pressed in one frame
        // swap it once.
        if (input.Pressed(GameAction.MenuUp) || input.Pressed(GameAction.MenuDown)) { _selected = (_selected + 1) % Choices.Length; }
        if (input.Pressed(GameAction.Confirm)) { Do(); }
    }

    /// <summary>Word-wrap upper-cased text into lines of at most the given width.</summary>
    internal static List<string> Wrap(string text, int width)
    {
        var lines = new List<string>();
        var line = "";

        // Runs of spaces yield no empty words, and blank text gives no lines.
        foreach (var raw in text.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var word = raw;
            while (word.Length > width) // a path with no spaces still gets through, split hard
            {
                // The line so far is flushed first, so each hard piece starts a line of its own.
                // With width 4, "AB CDEFGHI" gives AB, CDEF, GHI.
                if (line.Length > 0) { lines.Add(line); line = ""; }
                lines.Add(word[..width]);
                word = word[width..];
            }

            if (line.Length == 0) { line = word; continue; }
            if (line.Length + 1 + word.Length <= width) { line += " " + word; continue; }
            lines.Add(line);
            line = word;
        }

        if (line.Length > 0) { lines.Add(line); }
        return lines;
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        f.Clear(0);
        Chrome.Box(f, 0, 0, 39, 24);
        Chrome.Text(f, Font, 2, 1, "OPENGOLDBOX", 15);

        var y = 3;
        foreach (var line in Wrap(problem, 36).Take(5)) { Chrome.Text(f, Font, 2, y++, line, 12); }

        y++;
        foreach (var line in Wrap("Choose the folder of your Pool of Radiance for DOS (v1.3): the one that holds START.EXE and GAME.OVR. It is imported once on the next start; nothing in it is changed.", 36))
        {
            Chrome.Text(f, Font, 2, y++, line, 10);
        }

        for (var i = 0; i < Choices.Length; i++)
        {
            Chrome.Text(f, Font, 3, FirstChoiceRow + i, Choices[i], (byte)(i == _selected ? 15 : 10));
            if (i == _selected) { Chrome.Text(f, Font, 1, FirstChoiceRow + i, ">", 14); }
        }

        // the refusal's reason, in the same word-wrapped lines as the rest:
        // a path printed raw could run off the screen
        if (_note.Length > 0)
        {
            // At most two lines, on rows 21 and 22, below the two choices.
            foreach (var (line, i) in Wrap(_note, 36).Take(2).Select((l, i) => (l, i)))
            {
                Chrome.Text(f, Font, 2, 21 + i, line, 14);
            }
        }
    }
}
