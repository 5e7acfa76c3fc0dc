/*
 * Records the entry, tavern tale and proclamation numbers that appear in printed game text, each
 * stamped with the party's position and game clock. Printed appends text to a rolling message
 * buffer and rescans the whole buffer with Find on every call. The set of capture indexes already
 * handled keeps a rescan from recording the same number twice, and a kind and number already in
 * the list is also skipped. Recording and Where both gate what gets stored. Entries round-trip
 * through JSON in a save section, and loading goes through Reset, which also empties the message
 * buffer.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Data.Module;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play;

/// <summary>Where the party was when an entry landed, read from the memory image and its clock.</summary>
public sealed record JournalPlace(
    int Script, int? Map, int X, int Y, int Facing, int Years, int Months, int Days, int Hours,
    int Minutes) {
    /// <summary>
    /// Builds a place from the script VM, the loop's current map and the memory image.
    /// </summary>
    public static JournalPlace Of(PorGame game) {
        EclMemory m = game.Memory;

        // Clock cells are addressed relative to GameClock.FirstCell: cell 1 is minute units, 2
        // minute tens, 3 hours, 4 days, 5 months, 6 years.
        int Cell(int i) => m.Read((ushort)(GameClock.FirstCell + i));

        (int x, int y) = Overland.StatusPosition(m);
        // Minutes are rebuilt from two cells, so tens 4 and units 7 give 47.
        return new JournalPlace(
            game.Vm.CurrentScript, game.Loop.Map?.Id, x, y, m.Position.Facing, Cell(6),
            Cell(5), Cell(4), Cell(3),
            (10 * Cell(2)) + Cell(1));
    }

    /// <summary>Zero-based, counting every month as 30 days.</summary>
    public int DayNumber => ((Years * 12) + Months) * 30 + Days;

    public string WhereText => $"{Script} {X},{Y} {GoldBox.Core.Explore.Facing.Letter((byte)Facing)}";

    /// <summary>
    /// One is added so that day number zero shows as DAY 1; for example, years 1, months 2 and days
    /// 3 give (12+2)*30+3 = 423, shown as "DAY 424".
    /// </summary>
    public string WhenText => $"DAY {DayNumber + 1} {Hours:00}:{Minutes:00}";
}

/// <summary>One recorded number: what kind it is and where the party was when it was printed.</summary>
public sealed record JournalEntry(JournalKind Kind, int Number, JournalPlace Place) {
    /// <summary>
    /// Proclamations show in Roman numerals, so 14 becomes "PR XIV"; tales show as "TALE 3";
    /// entries show as the bare number.
    /// </summary>
    public string Label => Kind switch {
        JournalKind.Proclamation => "PR " + JournalLog.Roman(Number),
        JournalKind.TavernTale => "TALE " + Number.ToString(CultureInfo.InvariantCulture),
        _ => Number.ToString(CultureInfo.InvariantCulture),
    };
}

/// <summary>Watches what the game prints and keeps the entry, tale and proclamation numbers it is
/// shown, stamped with where the party was.</summary>
public sealed partial class JournalLog {
    /// <summary>QolSaveSections key.</summary>
    public const string SectionKey = "journal";

    /// <summary>Longest tail of the current message kept for matching; the indexes in
    /// <see cref="_taken"/> are shifted when it is cut.</summary>
    const int MessageLimit = 1024;

    /// <summary>
    /// Kept in the order recorded; Reset can load any list, and the duplicate check applies only to
    /// new finds.
    /// </summary>
    readonly List<JournalEntry> _entries = [];
    /// <summary>
    /// Text printed since the last NewMessage, holding at most the last MessageLimit characters.
    /// </summary>
    string _message = "";
    /// <summary>
    /// Character positions in _message of captures already handled, whether or not they produced an
    /// entry.
    /// </summary>
    readonly HashSet<int> _taken = [];
    /// <summary>
    /// Ordered largest first with the subtractive pairs included, so both Roman and FromRoman can
    /// work greedily.
    /// </summary>
    static readonly (int Value, string Letter)[] RomanDigits = [
        (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"),
        (100, "C"), (90, "XC"), (50, "L"), (40, "XL"),
        (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I")];

    public IReadOnlyList<JournalEntry> Entries => _entries;

    /// <summary>Nothing is recorded while this is false, or while <see cref="Where"/> cannot say
    /// where the party is.</summary>
    public bool Recording { get; set; }

    /// <summary>
    /// The default returns null, so nothing is recorded until a caller supplies a place source.
    /// </summary>
    public Func<JournalPlace?> Where { get; set; } = () => null;

    /// <summary>Raised for each entry recorded.</summary>
    public event Action<JournalEntry>? Added;

    /// <param name="clear">Starts a new message before the text is added.</param>
    public void Printed(string text, bool clear) {
        if (clear) {
            NewMessage();
        }

        _message += text;
        // For example, 1030 characters gives cut 6: an index of 10 becomes 4, and indexes below 6
        // are dropped because their text is gone.
        if (_message.Length > MessageLimit) {
            int cut = _message.Length - MessageLimit;
            _message = _message[cut..];
            List<int> kept = _taken.Where(i => i >= cut).Select(i => i - cut).ToList();
            _taken.Clear();
            _taken.UnionWith(kept);
        }

        // Appending and trimming happen even when not recording, so the buffer stays current for
        // later scans.
        if (!Recording) {
            return;
        }

        // The whole buffer is rescanned, so a phrase split across several Printed calls is found
        // once its text is complete.
        foreach ((int index, JournalKind kind, int number) in Find(_message)) {
            // A capture is keyed by its position, so the same number found again at the same place
            // on a later scan is skipped.
            if (!_taken.Add(index)) {
                continue;
            }

            // A number already in the journal is not recorded again.
            if (_entries.Any(e => e.Kind == kind && e.Number == number)) {
                continue;
            }

            // When Where gives no place, the capture is dropped, but its index stays taken.
            if (Where() is { } place) {
                JournalEntry entry = new(kind, number, place);
                _entries.Add(entry);
                Added?.Invoke(entry);
            }
        }
    }

    /// <summary>
    /// The regexes match newlines with \s, so "ENTRY" and its number may sit on separate lines.
    /// </summary>
    public void NewLine() => _message += "\n";

    /// <summary>
    /// Taken indexes refer to the old buffer, so they are cleared along with it.
    /// </summary>
    public void NewMessage() {
        _message = "";
        _taken.Clear();
    }

    /// <summary>
    /// Replaces the whole list; null leaves it empty.
    /// </summary>
    public void Reset(IEnumerable<JournalEntry>? entries = null) {
        _entries.Clear();
        if (entries is not null) {
            _entries.AddRange(entries);
        }

        NewMessage();
    }

    /// <summary>"ENTRY 019 & 20" and "ENTRIES 170, 171, AND 172" both read in one go.</summary>
    [GeneratedRegex(@"\bENTR(?:Y|IES)\s+(\d{1,3})(?:(?:\s*,\s*(?:AND\s+)?|\s+AND\s+|\s*&\s*)(\d{1,3}))*(?!\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EntryWords();

    /// <summary>
    /// One number per match; the lookahead means a number of four or more digits matches nothing.
    /// </summary>
    [GeneratedRegex(@"\bTAVERN\s+TALES?\s+(\d{1,3})(?!\d)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex TaleWords();

    /// <summary>
    /// Letters match in either case, so words such as "DID" can be captured; FromRoman rejects
    /// those. "PROCLAMATIONS IV AND VI" yields 4 and 6.
    /// </summary>
    [GeneratedRegex(@"\bPROCLAMATIONS?\s*([MDCLXVI]+)\b(?:(?:\s*,\s*(?:AND\s+)?|\s+AND\s+)([MDCLXVI]+)\b)*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ProclamationWords();

    /// <param name="text">One or more lines of what the game printed.</param>
    /// <returns>(character index, kind, number), in text order.</returns>
    public static IEnumerable<(int Index, JournalKind Kind, int Number)> Find(string text) {
        // Group 1 holds the first number and group 2 holds one capture per further number, so
        // "ENTRIES 170, 171, AND 172" gives 170, then 171 and 172.
        foreach (Match m in EntryWords().Matches(text)) {
            for (int g = 1; g <= 2; ++g) {
                foreach (System.Text.RegularExpressions.Capture c in m.Groups[g].Captures) {
                    // Parsing cannot fail, because each capture is one to three digits.
                    yield return (c.Index, JournalKind.Entry, int.Parse(c.Value, CultureInfo.InvariantCulture));
                }
            }
        }

        foreach (Match m in TaleWords().Matches(text)) {
            yield return (m.Groups[1].Index, JournalKind.TavernTale, int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        foreach (Match m in ProclamationWords().Matches(text)) {
            for (int g = 1; g <= 2; ++g) {
                foreach (System.Text.RegularExpressions.Capture c in m.Groups[g].Captures) {
                    if (FromRoman(c.Value) is { } n) {
                        yield return (c.Index, JournalKind.Proclamation, n);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Greedy subtraction: 1994 takes M, CM, XC and IV, giving "MCMXCIV". Zero or a negative number
    /// gives an empty string.
    /// </summary>
    public static string Roman(int n) {
        System.Text.StringBuilder builder = new();
        foreach ((int value, string letter) in RomanDigits) {
            for (; n >= value; n -= value) {
                builder.Append(letter);
            }
        }

        return builder.ToString();
    }

    /// <returns>null for anything but a numeral written the conventional way.</returns>
    public static int? FromRoman(string s) {
        // Uppercased because the proclamation regex matches either case.
        s = s.ToUpperInvariant();
        int value = 0;
        int i = 0;
        foreach ((int v, string letter) in RomanDigits) {
            for (; s.AsSpan(i).StartsWith(letter, StringComparison.Ordinal); i += letter.Length) {
                value += v;
            }
        }

        // The round trip rejects forms that are not written the usual way: "IIII" sums to 4, but
        // Roman(4) is "IV". Leftover text such as "ID" stops i short of the length.
        return i == s.Length && value > 0 && Roman(value) == s ? value : null;
    }

    public JsonNode? ToJson() {
        // An empty journal produces no JSON at all.
        if (_entries.Count == 0) {
            return null;
        }

        JsonArray entries = [];
        foreach (JournalEntry e in _entries) {
            JournalPlace p = e.Place;
            entries.Add(new JsonObject {
                ["n"] = e.Number,
                ["kind"] = e.Kind switch {
                    JournalKind.Proclamation => "proclamation",
                    JournalKind.TavernTale => "tale",
                    _ => "entry",
                },
                ["script"] = p.Script, ["map"] = p.Map, ["x"] = p.X, ["y"] = p.Y, ["facing"] = p.Facing,
                ["years"] = p.Years, ["months"] = p.Months, ["days"] = p.Days, ["hours"] = p.Hours,
                ["minutes"] = p.Minutes,
            });
        }

        return new JsonObject { ["entries"] = entries };
    }

    public static IReadOnlyList<JournalEntry> FromJson(JsonNode? node) {
        // A missing node, or an "entries" value that is not an array, gives an empty list.
        if (node?["entries"] is not JsonArray entries) {
            return [];
        }

        List<JournalEntry> result = [];
        foreach (JsonNode? j in entries) {
            if (j is not JsonObject o) {
                continue;
            }

            // Missing or non-integer fields read as 0, a missing map reads as null, and an unknown
            // kind reads as Entry.
            int I(string key) => o[key] is JsonValue v && v.TryGetValue(out int n) ? n : 0;
            int? MapOf() => o["map"] is JsonValue v && v.TryGetValue(out int n) ? n : null;
            JournalKind KindOf() => o["kind"] is JsonValue v && v.TryGetValue(out string? s) ? s switch {
                "proclamation" => JournalKind.Proclamation,
                "tale" => JournalKind.TavernTale,
                _ => JournalKind.Entry,
            } : JournalKind.Entry;

            result.Add(new JournalEntry(KindOf(), I("n"),
                new JournalPlace(I("script"), MapOf(), I("x"), I("y"), I("facing"),
                    I("years"), I("months"), I("days"), I("hours"), I("minutes"))));
        }

        return result;
    }

    /// <summary>
    /// Loading calls Reset, so restored entries replace the list and any partly seen message is
    /// discarded.
    /// </summary>
    public void Register(QolSaveSections sections) =>
        sections.Register(SectionKey, ToJson, n => Reset(FromJson(n)));
}
