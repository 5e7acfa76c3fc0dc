using GoldBox.Core.Ecl;
using GoldBox.Data.Module;

namespace GoldBox.Data.Por;

/// <summary>
/// Pool of Radiance v1.3 character lists: CHARLIST.TXT holds the display names;
/// each character is kept as a STEM.json document, or as a 285-byte .CHA memory
/// image with its items and effects beside it as .ITM/.SPC records.
/// </summary>
public sealed class PorRoster
{
    /// <summary>The display-list file.</summary>
    public const string ListFile = "charlist.txt";

    /// <summary>Display-only marker for in-party entries.</summary>
    public const string Mark = "* ";

    /// <summary>DOS name sanitation: these punctuation characters are removed from the
    /// name; the rest is kept.</summary>
    public const string DosRemoved = " .*,?/\\:;|";

    /// <summary>Binds the reader to one install's Pool directory.</summary>
    public PorRoster(string folder) { Folder = folder; }

    /// <summary>The v1.3 directory.</summary>
    public string Folder { get; }

    /// <summary>CHARLIST.TXT entries in file order, with `* ` put before the names of
    /// <paramref name="party"/>'s members. A missing file reads as an empty list.</summary>
    public List<string> Entries(EclParty? party)
    {
        var path = Find(ListFile);
        if (path is null) return [];
        // A null party counts as no members. Names match ordinally, so case differences aren't
        // treated as in-party.
        var names = (IEnumerable<EclCharacter>?)party?.Members ?? [];
        var inParty = names.Select(m => m.Name).ToHashSet(StringComparer.Ordinal);
        return File.ReadAllLines(path, System.Text.Encoding.Latin1)
            .Select(n => inParty.Contains(n) ? Mark + n : n).ToList();
    }

    /// <summary>Rewrites CHARLIST.TXT, leaving out the entries that carry the in-party mark.</summary>
    public void WriteEntries(IEnumerable<string> entries)
    {
        Directory.CreateDirectory(Folder);
        // Any line starting with '*' is dropped. A file found under other casing is overwritten in
        // place; otherwise the lowercase name is created.
        File.WriteAllLines(Find(ListFile) ?? Path.Combine(Folder, ListFile),
            entries.Where(e => !e.StartsWith('*')), System.Text.Encoding.Latin1);
    }

    /// <summary>
    /// Adds the character to CHARLIST.TXT and writes its character document as
    /// STEM.json.
    /// </summary>
    public void Save(EclCharacter c, EclParty? party = null)
    {
        // Entries marks party members, so WriteEntries leaves those lines out. c.Name is appended
        // unmarked.
        var entries = Entries(party);
        entries.Add(c.Name);
        WriteEntries(entries);
        // The JSON document is named by Stem, while the binary files use DosStem. One name can
        // give two different file stems.
        var stem = Stem(c.Name);
        ModuleJson.Write(Path.Combine(Folder, stem + ".json"),
            Module.Por.PorEngineSave.Character(c, stem));
    }

    /// <summary>Loads <paramref name="name"/>'s files from a prior session — its
    /// JSON document when present, else its .CHA image plus .ITM/.SPC records — or null.</summary>
    public EclCharacter? Load(string name)
    {
        var json = Find(Stem(name) + ".json");
        // A JSON document takes precedence; the .CHA image is only tried when none exists.
        if (json is not null)
            return Module.Por.PorEngineSave.Character(ModuleJson.Read<SavedCharacter>(json));
        var stem = DosStem(name);
        var cha = Find(stem + ".cha");
        if (cha is null) return null;
        var c = new EclCharacter(File.ReadAllBytes(cha), 285);
        // A missing .ITM or .SPC yields no records, so the character loads without items or
        // effects.
        foreach (var rec in Records(Find(stem + ".itm"), 63))
            c.Items.Add(rec);
        foreach (var rec in Records(Find(stem + ".spc"), 9))
            c.Effects.Add(rec);
        return c;
    }

    /// <summary>
    /// Erases every saved file (.json, .cha, .itm, .spc) of the given members and
    /// returns how many were removed.
    /// </summary>
    public int RemoveSaved(IEnumerable<EclCharacter> members)
    {
        int removed = 0;
        foreach (var m in members)
            foreach (var f in Files(m.Name)) removed += Erase(f);
        return removed;
    }

    /// <summary>
    /// Like <see cref="RemoveSaved"/>, but skips members that have neither a JSON
    /// document nor a .CHA image.
    /// </summary>
    public int RemoveLoaded(IEnumerable<EclCharacter> members)
    {
        int removed = 0;
        foreach (var m in members)
        {
            var files = Files(m.Name);
            // Slots 0 and 1 are the JSON and .CHA paths. A member with only .ITM/.SPC files keeps
            // them.
            if (files[0] is null && files[1] is null) continue;
            foreach (var f in files) removed += Erase(f);
        }
        return removed;
    }

    private string?[] Files(string name)
    {
        var dos = DosStem(name);
        return [Find(Stem(name) + ".json"), Find(dos + ".cha"), Find(dos + ".itm"),
            Find(dos + ".spc")];
    }

    private static int Erase(string? path)
    {
        // The path may already be gone, for example when the same name appears twice in members;
        // that counts as 0 removed.
        if (path is null || !File.Exists(path)) return 0;
        File.Delete(path);
        return 1;
    }

    private static IEnumerable<byte[]> Records(string? path, int size)
    {
        if (path is null) yield break;
        var b = File.ReadAllBytes(path);
        // A trailing partial record shorter than size is ignored.
        for (int o = 0; o + size <= b.Length; o += size) yield return b[o..(o + size)];
    }

    /// <summary>v3.0 sanitisation: ASCII letters/digits/'-'/'_' pass (upcased), everything else underscores.</summary>
    public static string Stem(string name)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in name)
            sb.Append(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_'
                ? char.ToUpperInvariant(c) : '_');
        // An empty name gives "_". Example: "Bob 2" becomes "BOB_2".
        return sb.Length > 0 ? sb.ToString() : "_";
    }

    /// <summary>v3.0 MS-DOS save names: the <see cref="DosRemoved"/> punctuation is
    /// removed, the rest truncated to eight characters and its ASCII letters upcased.</summary>
    public static string DosStem(string name)
    {
        var sb = new System.Text.StringBuilder(name);
        foreach (var c in DosRemoved)
            for (int i = 0, n = sb.Length; i < n; i++)
                if (i < sb.Length && sb[i] == c) sb.Remove(i, 1);
        var s = sb.ToString();
        // Truncation to eight happens after removal, and only a–z are upcased; other characters
        // pass through. Example: "Sir Bob" becomes "SIRBOB".
        return new string((s.Length > 8 ? s[..8] : s)
            .Select(ch => ch is >= 'a' and <= 'z' ? (char)(ch - 32) : ch).ToArray());
    }

    private string? Find(string name)
    {
        // The exact path is tried first, then a case-insensitive match over the folder. A missing
        // folder gives null.
        if (!Directory.Exists(Folder)) return null;
        var exact = Path.Combine(Folder, name);
        if (File.Exists(exact)) return exact;
        return Directory.EnumerateFiles(Folder).FirstOrDefault(
            f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
    }
}
