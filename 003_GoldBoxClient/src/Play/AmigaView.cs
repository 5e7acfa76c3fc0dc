using System.Globalization;
using GoldBox.Client.Screens;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// The Amiga build's view-level corrections — the few places where the DOS strings
/// are visibly wrong next to the Amiga source, or where the Amiga build draws
/// something the DOS build does not. The DOS build changes nothing.
public static class AmigaView
{
    public const int NameRow = 2;
    public const int NpcTagRow = 1;
    public const int RenameLength = 15;
    public const int PortraitCol0 = 27;
    public const int PortraitRow0 = 0;
    public const int PortraitCol1 = 39;
    public const int PortraitRow1 = 12;
    public const int PortraitDisk = 3;
    public const int InputStringLength = 39;
    public const int InputNumberLength = 5;
    public const int CreationNameLength = 14;
    /// <summary>
    /// The characters SavedName removes, read from the second one on.
    /// </summary>
    private const string SaveDropped = " .*,?/:;|";

    // --- Wall pictures, portraits, and the Options items ----------------------

    /// Whether the Amiga build's view is in use.
    public static bool On { get; set; }

    public static bool GridOffText { get; set; }

    /// The Amiga View's portrait: the head and body picture ids, or null when
    /// portraits are off or the character's choices are out of range.
    public static (int Head, int Body)? Portrait(EclCharacter c, bool portraitsFlag)
    {
        var head = c[CharacterCreation.PortraitHead];
        var body = c[CharacterCreation.PortraitBody];
        // The bounds match the table lengths, so head 3 gives HeadIds[2] = 9 and body 12 gives
        // BodyIds[11] = 37; anything outside yields null rather than an index error.
        if (!On || !portraitsFlag || head < 1 || head > 14 || body < 1 || body > 12)
            return null;
        return (HeadIds[head - 1], BodyIds[body - 1]);
    }

    // --- The wide view ---------------------------------------------------------

    /// The fourteen head picture ids, in order.
    private static readonly byte[] HeadIds = [0, 8, 9, 13, 16, 18, 22, 34, 45, 51, 53, 57, 67, 68];

    /// The twelve body picture ids, in order.
    private static readonly byte[] BodyIds = [1, 2, 3, 4, 7, 8, 18, 5, 26, 33, 35, 37];

    /// <summary>
    /// Read only while On is set.
    /// </summary>
    public static IReadOnlyDictionary<string, int> CallPens { get; set; }
        = new Dictionary<string, int>();

    /// <summary>
    /// Empty until filled, so every lookup misses and the callers fall back to their own text.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Strings { get; set; }
        = new Dictionary<string, string>();

    /// The page's Amiga-only texts, and the portrait box when the page has one.
    public static void DrawExtras(IndexedFrame f, TextFont font, CombatPage p, ViewPictures? pictures)
    {
        // Cells are 8 pixels square, so (col, row) becomes pixel (col * 8, row * 8); a width of 8
        // takes colour 14 in the fallback, any other width colour 10.
        foreach (var (col, row, text, width) in p.AmigaTexts)
        {
            // Text the Amiga font cannot draw falls back to the ordinary chrome text.
            if (!font.DrawAmiga(f, col * 8, row * 8, text, width))
                Chrome.Text(f, font, col, row, text, width == 8 ? (byte)14 : (byte)10);
        }
        if (p.Portrait is not { } pt) return;
        // The box spans cells 27,0 to 39,12, the same as the Portrait constants; the picture at
        // pixel (224, 8) is cell (28, 1), one cell inside its corner.
        Chrome.Box(f, 27, 0, 39, 12);
        pictures?.Draw(f, 224, 8, new ViewPicture(ViewPictureKind.Portrait, pt.Body, pt.Head, 0, 3));
    }

    /// The body part's bitmap in the active build.
    public static int BodyId(int body, int dosId)
        => On && body >= 1 && body <= 12 ? BodyIds[body - 1] : dosId;

    /// The Items page entries, with the Amiga build's Rename entry.
    public static IReadOnlyList<ViewEntry> Entries(IReadOnlyList<ViewEntry> entries, EclCharacter c)
        => On ? FightItemScreens.WithAmigaRename(entries, c) : entries;

    /// A text as the active build shows it: upper case under the DOS build.
    public static string Case(string s) => On ? s : s.ToUpperInvariant();

    /// The hall's quit question under the active build.
    public static string HallQuit(string question) => HallQuit(question, On, Strings);

    /// The hall's quit question: under the Amiga build the word "DOS" gives way to
    /// the last word of the party menu's line.
    public static string HallQuit(string question, bool amiga,
        IReadOnlyDictionary<string, string> strings)
    {
        // A line of one word gives no replacement word, so the question stays. With a line of
        // "Leave Game Now", "Quit to DOS?" becomes "Quit to Now?"; only the first "DOS", found in
        // any case, is replaced.
        if (amiga && strings.TryGetValue("PartyMenu.10", out var spelled)
            && spelled.TrimEnd().Split(' ') is { Length: > 1 } words)
        {
            var dos = question.IndexOf("DOS", StringComparison.OrdinalIgnoreCase);
            if (dos >= 0)
                return question[..dos] + words[^1] + question[(dos + 3)..];
        }
        return question;
    }

    /// A camp menu line under the Amiga build — or null under the DOS build,
    /// whose own line stands.
    public static string? CampLine(string key)
        => On && Strings.TryGetValue(key, out var line) ? line : null;

    /// The Pics dialogue's line under the Amiga build, joined from its three parts.
    public static string? PicsLine(bool monsters, bool portraits)
    {
        // All three parts must be present; if any is missing the caller keeps its own line.
        if (CampLine(monsters ? "Camp.MonstersOn" : "Camp.MonstersOff") is not { } head)
            return null;
        return CampLine(portraits ? "Camp.PortraitsOn" : "Camp.PortraitsOff") is not { } tail
            || CampLine("Camp.PicsExit") is not { } exit ? null : head + tail + exit;
    }

    // --- The Amiga dialogue windows --------------------------------------------

    /// Split a line into its words and each word's hotkey: its first capital or
    /// digit, else its first letter upper-cased.
    public static (List<string> Words, string Hotkeys) ParseLine(string line)
    {
        var widths = new List<string>();
        var keys = new System.Text.StringBuilder();
        // Empty pieces are dropped, so w[0] always exists. "Rename_Who" gives keys "RW"; "trade2"
        // gives '2', since a digit counts before the lower-case first letter.
        foreach (var w in line.Split([' ', '_'], StringSplitOptions.RemoveEmptyEntries))
        {
            widths.Add(w);
            var key = w.AsSpan().IndexOfAny("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789");
            keys.Append(key >= 0 ? w[key] : char.ToUpperInvariant(w[0]));
        }
        return (widths, keys.ToString());
    }

    /// The Rename word in the active build's case; null when the strings lack it.
    public static string? RenameWord
        => Strings.TryGetValue("View.Rename", out var change) ? Case(change.Trim()) : null;

    /// The Rename Who menu's words and capitals pens under the Amiga build; null
    /// where Button's own defaults are right.
    public static (int Words, int Capitals)? HmenuPens
        => On && CallPens.TryGetValue("hmenuWords", out var w) && CallPens.TryGetValue("hmenuCapitals", out var c) ? (w, c) : null;

    /// The event paths' hold — a tenth of a second per speed step under the Amiga
    /// build, 225 milliseconds per step under the DOS one.
    public static TimeSpan TimedPause(int speed) => TimeSpan.FromMilliseconds(100 * speed);

    /// <summary>
    /// Only speeds 1 to 9 pause; any other value gives zero. Speed 3 is 300 ms under the Amiga
    /// build and 675 ms under DOS.
    /// </summary>
    public static TimeSpan MessagePause(int speed) => MessagePause(speed, On);
    public static TimeSpan MessagePause(int speed, bool amiga)
        => speed is > 0 and <= 9
            ? amiga ? TimedPause(speed) : TimeSpan.FromMilliseconds(225 * speed)
            : TimeSpan.Zero;

    /// The timed warning's pen in place of the DOS colour 14. Null where the
    /// caller's colour is right.
    public static int? TimedPen(byte dosColour)
        => dosColour == 14 && CallPen("timedWarn") is { } w ? w : null;

    /// The inventory box's background pen, with the bundle's value when it lies
    /// between 16 and 31.
    public static int? ItemBoxPen => CallPen("itemBox") is { } p and (>= 16 and <= 31) ? p : null;

    /// The Divide page's prompt under the Amiga build; null under the DOS build.
    public static string? LootItemsPrompt
        => On && Strings.TryGetValue("Loot.ItemsPrompt", out var shared) ? shared : null;

    /// Coin.ListName{kind}, or null under the DOS build.
    public static string? CoinListName(int kind)
        => On && Strings.TryGetValue("Coin.ListName" + kind, out var line) ? line : null;

    /// <summary>
    /// Null under DOS or when the key is absent, so callers keep their own colour.
    /// </summary>
    public static int? CallPen(string key) => On && CallPens.TryGetValue(key, out var p) ? p : null;

    /// The yes/no prompt's colour: the bundle's warning pen in place of the DOS
    /// colour 14 when it lies between 16 and 30.
    public static byte YesNoPrompt(byte dosColour)
        => dosColour == 14 && CallPen("yesNoWarn") is { } p and (>= 16 and <= 30) ? (byte)p : dosColour;

    /// The Encounter alert's swapped words and capitals pens — null where Button's
    /// own defaults are right.
    public static (int Words, int Capitals)? YesNoSwappedPens
        => On && CallPens.TryGetValue("yesNoSwappedWords", out var w) && CallPens.TryGetValue("yesNoSwappedCapitals", out var c)
            ? (w, c) : null;

    /// The Make-Up Order page's menu-form colours under the Amiga build.
    internal static ExploreScreen.AmigaMenuPens? PortraitMenuPens
        => On && CallPens.TryGetValue("portraitWords", out var w) && CallPens.TryGetValue("portraitCapitals", out var c)
            ? new ExploreScreen.AmigaMenuPens(w, c) : null;

    /// Learn the menu words' spelling from these lines.
    public static void LearnMenuLines(IEnumerable<string> lines) => MenuSpelling = Spelling(lines);

    /// The mixed-case words among these lines, by their upper-cased spelling.
    /// First entry wins.
    public static Dictionary<string, string> Spelling(IEnumerable<string> lines)
    {
        var spell = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in lines)
        foreach (string word in (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Tilde words are turned into their menu form first, so "E~xit" is learned as "eXit"
            // under the key "EXIT".
            var w = word.Contains('~') ? TildeCase(word) : word;
            // All-capital words are not learned, and the first spelling of a word is kept over
            // later ones.
            if (w.Length > 0 && w != w.ToUpperInvariant()) spell.TryAdd(w.ToUpperInvariant(), w);
        }
        return spell;
    }

    /// The menu-form font of a tilde word: every capital down, the marked letter up.
    public static string TildeCase(string line)
    {
        // A trailing tilde marks nothing and is dropped; digits pass through unchanged.
        var sb = new System.Text.StringBuilder(line.Length);
        bool marked = false;
        foreach (var ch in line)
        {
            if (marked)
            {
                sb.Append(ch is >= 'a' and <= 'z' ? (char)(ch - 32) : ch);
                marked = false;
            }
            else if (ch == '~') marked = true;
            else sb.Append(ch is >= 'A' and <= 'Z' or >= '0' and <= '9' ? char.ToLowerInvariant(ch) : ch);
        }
        return sb.ToString();
    }

    /// The H-menu cursor's choice line under the Amiga build: first letter marked.
    public static string HmenuCase(string choice)
        => On ? TildeCase("~" + choice) : choice;

    /// One menu entry under the learned menu spelling.
    public static string MenuCase(string entry)
        => On ? MenuCase(entry, MenuSpelling) : entry;

    public static string MenuCase(string entry, IReadOnlyDictionary<string, string> spelling)
    {
        // Keys are upper-case and compared ordinally, so only upper-case words are respelled: with
        // REST → Rest, "REST PARTY" becomes "Rest PARTY".
        if (spelling.Count == 0 || entry.Length == 0) return entry;
        // A one-word entry is found whole before any split.
        if (spelling.TryGetValue(entry, out var whole)) return whole;
        var words = entry.Split(' ');
        for (int i = 0; i < words.Length; i++)
            if (spelling.TryGetValue(words[i], out var w)) words[i] = w;
        return string.Join(' ', words);
    }

    /// A window's choice list: itself under the DOS build; the Amiga spelling's
    /// when there is one.
    public static IReadOnlyList<string> MenuCase(IReadOnlyList<string> entries)
        => On && MenuSpelling.Count > 0 ? [.. entries.Select(MenuCase)] : entries;

    public static IReadOnlyDictionary<string, string> MenuSpelling { get; private set; }
        = new Dictionary<string, string>();

    /// The characters a hotkey can be: capitals and digits.
    public static bool IsHotkeyCharacter(char c)
        => c is >= 'A' and <= 'Z' or >= '0' and <= '9';

    /// Which column an input request's text starts under: column 1 under the
    /// Amiga build unless the request is a menu, column 0 otherwise.
    public static int KeyColumn(KeyRequest k) => On && !k.AsMenu ? 1 : 0;

    /// What colour a menu key prompt's question takes under the Amiga build;
    /// null otherwise.
    public static byte? KeyColour(KeyRequest k) => On && k.AsMenu ? (byte)10 : null;

    /// The same colour as a palette pen for the window renderer —
    /// null on the DOS build, which keeps the menu words' own highlight.
    public static int? MenuKeyPen(KeyRequest k) => On && k.AsMenu ? 28 : null;

    /// How a key prompt's line is worded under the Amiga build: the bundle's
    /// page prompt for a page request without its own prompt, else the request's
    /// original line; null under the DOS build.
    public static string? KeyText(KeyRequest k) => KeyText(k, On, Strings);

    public static string? KeyText(KeyRequest k, bool on,
        IReadOnlyDictionary<string, string> strings)
        => !on ? null
            : k.PagePrompt && k.Prompt == null && strings.TryGetValue("PagePrompt", out var line)
                ? line : k.Original;

    /// The key prompt's pen under the Amiga build: "keyPage" for a page request
    /// without its own prompt, else the request's own Amiga pen key.
    public static int? KeyPen(KeyRequest k)
        => KeyPen(k, On, CallPens);

    public static int? KeyPen(KeyRequest k, bool on, IReadOnlyDictionary<string, int> pens)
    {
        if (!on || k.AsMenu) return null;
        // Menu requests get no pen here; their colour comes from KeyColour and MenuKeyPen.
        var key = k.PagePrompt && k.Prompt == null ? "keyPage" : k.AmigaPen;
        return key != null && pens.TryGetValue(key, out var p) ? p : null;
    }

    /// A field's answer: the Amiga build asks again while the answer is empty;
    /// the DOS build takes the first.
    public static string? Number(Func<PlayerRequest, object?> ask, TextRequest request)
        => Number(ask, request, On);

    public static string? Number(Func<PlayerRequest, object?> ask, TextRequest request, bool amiga)
    {
        string? line;
        // Each ask gets a fresh copy of the request. Only an empty answer repeats; null ends the
        // loop under either build.
        do { line = ask(request with { }) as string; }
        while (amiga && line == "");
        return line;
    }

    /// The all-down hold: none of its own under the Amiga build, 3000 milliseconds
    /// otherwise.
    public static TimeSpan? PartyKilledHold(bool amiga)
        => amiga ? null : TimeSpan.FromMilliseconds(3000);

    // --- The camp's field policy ----------------------------------------------

    /// The Options amount prompt: trailing blanks cut on DOS but not on the Amiga;
    /// the width is 5 on the Amiga and 6 on DOS.
    public static string AmountPrompt(string prompt) => AmountPrompt(prompt, On);
    /// <summary>
    /// The Amiga width equals InputNumberLength.
    /// </summary>
    public static int AmountLength(bool amiga) => amiga ? 5 : 6;
    public static string AmountPrompt(string prompt, bool amiga)
        => amiga ? prompt : prompt.TrimEnd();

    /// The Roster's rename prompt — "NEW NAME FOR name".
    public static string RenamePrompt(EclCharacter c)
        => "NEW NAME FOR " + c.Name;

    /// The creation name entry's width per build — 14 on the Amiga, 15 on DOS.
    public static int NameLength(bool amiga) => amiga ? 14 : 15;

    /// The typed creation name as kept: squeezed and cleaned on the Amiga,
    /// upper-cased on DOS.
    public static string CreationName(string typed, bool amiga)
        => amiga ? SavedName(typed) : typed.ToUpperInvariant();

    /// Under the Amiga build, every member's name as it is saved.
    public static void SaveNames(IEnumerable<EclCharacter> members)
    {
        // Names are rewritten in place on each character.
        if (!On) return;
        foreach (var member in members)
            member.Name = SavedName(member.Name);
    }

    /// The new member's order sheet under the Amiga build: the name line moved a
    /// row down, and the age taken out into the Amiga texts with its own colour.
    public static List<(int Col, int Row, string Text, byte Colour)> Sheet(
        List<(int Col, int Row, string Text, byte Colour)> texts, EclCharacter c,
        List<(int Col, int Row, string Text, int Cells)> amiga)
    {
        // Under DOS the caller's list is returned as it is and the Amiga list is left untouched.
        if (!On) return texts;
        var name = Case(c.Name);
        // Values 283 and 50 are compared to choose the age's colour: 8 when 283 is below 50, else
        // 10.
        var age = c[283].ToString(CultureInfo.InvariantCulture);
        var sheet = new List<(int Col, int Row, string Text, byte Colour)>();
        foreach (var t in texts)
        {
            // Lines are recognised by position and exact text, so a name or age drawn elsewhere or
            // in another case passes through unchanged.
            if (t.Col == 1 && t.Row == 1 && t.Text == name)
                sheet.Add((t.Col, 2, t.Text, t.Colour));
            else if (t.Col == 4 && t.Row == 18 && t.Text == age)
                amiga.Add((t.Col, t.Row, t.Text, (c[283] < c[50] ? 8 : 10)));
            else sheet.Add(t);
        }
        return sheet;
    }

    /// A name as the Amiga build saves it — the ".." squeeze, punctuation dropped,
    /// letters upper-cased.
    public static string SavedName(string name)
    {
        var kept = new System.Text.StringBuilder(name);
        // Three passes in order: squeeze doubled dots, drop listed characters, upper-case. At p =
        // 0 the dot is compared with itself, so a leading dot goes; only ASCII a–z are raised,
        // other letters stay as typed.
        for (int p = 0, n = kept.Length; p < n && p < kept.Length; p++)
            if (kept[p] == '.' && kept[Math.Max(p - 1, 0)] == '.') kept.Remove(p, 1);
        for (int p = 0; p < kept.Length; p++)
            for (int d = 1; d < SaveDropped.Length && p < kept.Length; d++)
                if (kept[p] == SaveDropped[d]) kept.Remove(p, 1);
        for (int p = 0; p < kept.Length; p++)
            if (kept[p] is >= 'a' and <= 'z') kept[p] = (char)(kept[p] - ('a' - 'A'));
        return kept.ToString();
    }

    /// The developer letters for a typed name, keys as the bundle holds them —
    /// every table whose name equals the typed one, letters in order.
    public static List<List<string>> DeveloperBlocks(string typed, bool amiga,
        IReadOnlyDictionary<string, string> strings)
    {
        var blocks = new List<List<string>>();
        // Tables are numbered from 0 and read until the first missing number, as are letters
        // within a table. Names match by ordinal comparison, so case counts, and several tables
        // may match; under DOS the result is always empty.
        for (int i = 0; amiga && strings.TryGetValue($"Creation.Developer.{i}", out var name); i++)
        {
            if (!string.Equals(name, typed, StringComparison.Ordinal)) continue;
            var letters = new List<string>();
            for (int p = 0; strings.TryGetValue($"Creation.Developer.{i}.{p}", out var letter); p++)
                letters.Add(letter);
            blocks.Add(letters);
        }
        return blocks;
    }

    /// The developers' word's hold.
    public static TimeSpan DeveloperHold => TimeSpan.FromSeconds(2);
}
