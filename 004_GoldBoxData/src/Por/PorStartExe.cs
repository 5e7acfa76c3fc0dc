using System.Buffers.Binary;
using System.Text;

using GoldBox.Core.Explore;

namespace GoldBox.Data.Por;

/// <summary>
/// The view tables of Pool of Radiance's START.EXE that aren't mode records: the wall-piece table the
/// view is laid out by, the sky colours stored ahead of it, and the explore command words; read from
/// the file, or given by a module's rules/program.json.
/// </summary>
public sealed class PorViewTables
{
    /// <summary>
    /// The scan starts here so the sky slice at LayoutOffset-102 stays inside the file.
    /// </summary>
    private const int SkyListBefore = 102;
    /// <summary>
    /// Ten cell starts, ten per-row counts, ten distances, and ten 16-bit X and Y words:
    /// 10+10+10+20+20.
    /// </summary>
    private const int LayoutBytes = 70;
    private const int Rows = 10;

    public ViewLayout Layout { get; }

    /// <summary>The 16 EGA colours stored ahead of the wall-piece table.</summary>
    public IReadOnlyList<byte> SkyColours { get; }

    /// <summary>Where the wall-piece table sits in the file; -1 for tables not read from one.</summary>
    public int LayoutOffset { get; }

    /// <summary>Tables given whole, as a module's program document carries them.</summary>
    public PorViewTables(ViewLayout layout, IReadOnlyList<byte> skyColours, IReadOnlyList<string>? exploreCommands)
    {
        Layout = layout;
        SkyColours = skyColours;
        ExploreCommands = exploreCommands;
        LayoutOffset = -1;
    }

    public PorViewTables(ReadOnlySpan<byte> exe)
    {
        var found = -1;
        // Every offset is tried. A second match throws rather than picking one.
        for (var o = SkyListBefore; o + LayoutBytes <= exe.Length; o++)
            if (TryLayout(exe, o) is not null)
            {
                if (found >= 0)
                    throw new FormatException($"START.EXE: wall-piece table found twice ({found}, {o})");
                found = o;
            }
        if (found < 0)
            throw new FormatException("START.EXE: wall-piece table not found (not Pool of Radiance DOS?)");
        LayoutOffset = found;
        Layout = TryLayout(exe, LayoutOffset)!;
        var sky = exe.Slice(LayoutOffset - SkyListBefore, 16).ToArray();
        // EGA colours run from 0 to 15.
        if (sky.Any(c => c > 15))
            throw new FormatException("START.EXE: sky colour list holds a non-EGA value");
        SkyColours = sky;
        ExploreCommands = FindCommandLine(exe);
    }

    public static PorViewTables Open(string path) => new(File.ReadAllBytes(path));

    /// <summary>The explore menu's command words, read out of the file, or null when they aren't found.</summary>
    public IReadOnlyList<string>? ExploreCommands { get; }

    /// <summary>Finds a length-prefixed list of at least three title-cased words that is followed, within 64 bytes, by a length-prefixed copy of all its words but the first.</summary>
    public static IReadOnlyList<string>? FindCommandLine(ReadOnlySpan<byte> b)
    {
        for (var n = 0; n + 1 < b.Length; n++)
        {
            var len = b[n];
            // Length bytes outside 8..60 are rejected before any text is decoded.
            if (len is < 8 or > 60 || n + 1 + len > b.Length)
                continue;
            var words = Words(b.Slice(n + 1, len));
            if (words is not { Length: >= 3 })
                continue;
            // For example, the list "Aa Bb Cc" gives the prompt "Bb Cc", which needs a length byte
            // of 5.
            var prompt = string.Join<string>(' ', words[1..]);
            for (var q = n + 1 + len; q < Math.Min(b.Length - 1, n + 1 + len + 64); q++)
                if (b[q] == prompt.Length && q + 1 + prompt.Length <= b.Length
                    && Encoding.ASCII.GetString(b.Slice(q + 1, prompt.Length)) == prompt)
                    return words;
        }
        return null;
    }

    /// <summary>The words of a space-separated list, or null unless each is a capitalised word of two or more letters.</summary>
    private static string[]? Words(ReadOnlySpan<byte> s)
    {
        // Doubled, leading or trailing spaces leave empty words, which the length check rejects.
        var words = Encoding.ASCII.GetString(s).Split(' ');
        foreach (var w in words)
            if (w.Length < 2 || !char.IsAsciiLetterUpper(w[0]) || !w[1..].All(char.IsAsciiLetterLower))
                return null;
        return words;
    }

    private static ViewLayout? TryLayout(ReadOnlySpan<byte> b, int p)
    {
        // This is an early reject, since the first running total is always zero.
        if (b[p] != 0)
            return null;
        var cells = new int[Rows];
        var per = new int[Rows];
        var dist = new int[Rows];
        var wallX = new int[Rows];
        var wallY = new int[Rows];
        var total = 0;
        for (var i = 0; i < Rows; i++)
        {
            cells[i] = b[p + i]; per[i] = b[p + Rows + i]; dist[i] = b[p + 2 * Rows + i];
            // Each row's start cell must equal the running sum of per×dist over earlier rows. For
            // example, a first row of 2×3 puts the second row's start at 6.
            if (cells[i] != total || per[i] is < 1 or > 11 || dist[i] is < 1 or > 11) return null;
            total += per[i] * dist[i];
        }
        // The rows together must cover exactly 156 cells.
        if (total != 156)
            return null;
        for (var i = 0; i < Rows; i++)
        {
            // The X words start at p+30 and the Y words at p+50. Both are signed and must lie in
            // 0..10.
            wallX[i] = BinaryPrimitives.ReadInt16LittleEndian(b.Slice(p + 3 * Rows + 2 * i));
            wallY[i] = BinaryPrimitives.ReadInt16LittleEndian(b.Slice(p + 5 * Rows + 2 * i));
            if (wallX[i] is < 0 or > 10 || wallY[i] is < 0 or > 10) return null;
        }
        return new ViewLayout(cells, per, dist, wallX, wallY);
    }
}
