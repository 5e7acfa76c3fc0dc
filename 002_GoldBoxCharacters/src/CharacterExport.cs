using System.Text;
using GoldBox.Data.Por;

namespace GoldBox.Characters;

public static class CharacterExport
{
    /// <summary>
    /// Each target lists its kinds, a default stem built from the name, and the side file
    /// extensions a stem can own.
    /// </summary>
    public static IReadOnlyList<ExportTarget> Targets { get; } =
    [
        new("por-dos", "POOL OF RADIANCE (DOS)",
            [new("roster", "PARTY MENU ROSTER (NAME.CHA)", "CHA", ListFile: PorListFile),
             new("save", "SAVE GAME MEMBER (NAME.SAV)", "SAV", SaveHint)],
            c => PorRoster.DosStem(c.Name), "ITM", "SPC"),

        new("cotab-dos", "CURSE OF THE AZURE BONDS (DOS)",
            [new("roster", "ROSTER (NAME.GUY)", "GUY", _ =>
                    "Curse's Add lists every .GUY file in its save folder"),
             new("save", "SAVE GAME MEMBER (NAME.SAV)", "SAV", SaveHint)],
            c => CotabCharacterFiles.Stem(c.Name), "SWG", "FX"),

        new("por-amiga", "POOL OF RADIANCE (AMIGA)",
            [new("roster", "PARTY MENU ROSTER (NAME.cha)", "cha", _ =>
                    "copy the files onto the save disk (poolsave:)",
                    ListFile: "charlist.txt", ListLineEnd: "\n",
                    StemOf: PorAmigaCharacterFiles.RosterStem,
                    ListEntry: PorAmigaCharacterFiles.RosterStem),
             new("save", "SAVE GAME MEMBER (NAME.sav)", "sav", SaveHint)],
            c => PorRoster.DosStem(c.Name), "itm", "spc"),
    ];

    public const string AmigaListFile = "charlist.txt";
    public const string PorListFile = "CHARLIST.TXT";

    private static string SaveHint(CharacterDocument c) =>
        "a save game reads a member only under the name it stores (CHRDATxn.SAV): " +
        "rename the files to replace one";

    public static ExportTarget Target(string format) =>
        Targets.FirstOrDefault(t => t.Format == format)
        ?? throw new FormatException(
            $"no export to '{format}' (known: {string.Join(", ", Targets.Select(t => t.Format))})");

    /// <summary>Why a character must be transferred before this export, or null.</summary>
    public static string? NeedsTransfer(CharacterDocument c, string format)
    {
        // A character with no native format can go to any target; one native to another format is
        // refused.
        if (c.Native is { } n && n.Format != format)
            return $"{c.Name} is a {n.Format} character: transfer it to {format} first";
        return null;
    }

    /// <param name="stem">Omit for the target kind's own file name.</param>
    public static ExportPlan Plan(CharacterDocument c, string format, string kind,
        string folder, string? stem = null)
    {
        if (NeedsTransfer(c, format) is { } why) throw new FormatException(why);
        var target = Target(format);
        var native = CharacterFormats.Get(format).Encode(c);
        // An explicit stem wins, then the kind's own stem taken from the encoded record, then the
        // target's name-based default.
        stem ??= target.Kind(kind).StemOf is { } stemOf ? stemOf(native) : target.DefaultStem(c);
        // Only plans made from a document carry it, so Write records only those in the library.
        return PlanNative(native, format, kind, folder, stem, c.Name) with { Character = c };
    }

    /// <summary>Exports a native record without going through a document.</summary>
    public static ExportPlan PlanNative(NativeCharacter native, string format, string kind,
        string folder, string stem, string? name = null)
    {
        var target = Target(format);
        var kindInfo = target.Kind(kind);
        // Existing keeps the path Find returned, so Write overwrites that file instead of adding
        // another.
        var files = target.Files(native, stem, kindInfo)
            .Select(f => new ExportFile(f.Name, f.Bytes, PorCharacterFiles.Find(folder, f.Name)))
            .ToList();
        // These are side files the stem may own that the plan does not write. They are matched
        // case-insensitively and kept only when found, and Write deletes them.
        var stale = target.SideFiles(stem)
            .Where(s => !files.Any(f => string.Equals(f.Name, s, StringComparison.OrdinalIgnoreCase)))
            .Select(s => PorCharacterFiles.Find(folder, s))
            .OfType<string>()
            .ToList();

        string? listName = null;
        if (kindInfo.ListFile is { } list)
        {
            // The entry comes from the kind's ListEntry, else the given name, else the decoded
            // record's name. listName stays null when the entry is already listed.
            name = kindInfo.ListEntry is { } entry
                ? entry(native)
                : name ?? CharacterFormats.Get(format).Decode(native)!.Name;
            if (!Listed(folder, list, name)) listName = name;
        }
        return new ExportPlan(null, target, kindInfo, folder, files, stale, listName);
    }

    public static List<string> ListLines(string folder, string listFile)
    {
        string? path = PorCharacterFiles.Find(folder, listFile);
        if (path is null) return [];
        // Latin1 maps each byte to one char. Trailing 0x1A marks go, CR is trimmed so CRLF and LF
        // lists read alike, and empty lines are dropped.
        return Encoding.Latin1.GetString(File.ReadAllBytes(path))
            .TrimEnd('\x1A').Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Where(l => l.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Matches whole lines exactly, case included.
    /// </summary>
    public static bool Listed(string folder, string listFile, string name) =>
        ListLines(folder, listFile).Contains(name);

    /// <summary>Adds a name, keeping the list's own line ending and dropping the DOS EOF mark.
    /// False when the name is already there.</summary>
    public static bool AddToList(string folder, string listFile, string name,
        string lineEnd = "\r\n")
    {
        if (Listed(folder, listFile, name)) return false;

        string path = PorCharacterFiles.Find(folder, listFile)
                      ?? Path.Combine(folder, listFile);
        byte[] all = File.Exists(path) ? File.ReadAllBytes(path) : [];
        // Trailing 0x1A marks are cut so the new name is not written after them.
        int end = all.Length;
        while (end > 0 && all[end - 1] == 0x1A) end--;

        var data = new List<byte>(all[..end]);
        // An unterminated last line gets a line end first, so "A\r\nB\x1A" becomes
        // "A\r\nB\r\nNAME\r\n" and the name never joins the last line.
        if (data.Count > 0 && data[^1] != (byte)'\n') data.AddRange(Encoding.Latin1.GetBytes(lineEnd));
        data.AddRange(Encoding.Latin1.GetBytes(name + lineEnd));
        File.WriteAllBytes(path, data.ToArray());
        return true;
    }

    /// <summary>The members of the party save games in a game folder, with the name each
    /// member's file holds.</summary>
    public static List<SaveMember> SaveMembers(string format, string folder)
    {
        var members = new List<SaveMember>();
        if (!Directory.Exists(folder)) return members;
        var codec = CharacterFormats.Get(format);
        foreach (var path in Directory.EnumerateFiles(folder).Order(StringComparer.OrdinalIgnoreCase))
        {
            string name = Path.GetFileName(path).ToUpperInvariant();
            if (!name.StartsWith("SAVGAM", StringComparison.Ordinal) || !name.EndsWith(".DAT", StringComparison.Ordinal))
                continue;
            List<string> stems;
            try
            {
                var data = File.ReadAllBytes(path);
                // The file size must match the requested format; a save of any other size yields
                // no members.
                stems = format switch
                {
                    "por-dos" when data.Length == 13137 => [.. new PorSaveGame(data).PartyFileStems],
                    "cotab-dos" when data.Length == 13149 => CotabCharacterFiles.PartyStems(data),
                    "por-amiga" when data.Length == 13141 => PorAmigaCharacterFiles.PartyStems(data),
                    _ => [],
                };
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }

            foreach (string stem in stems)
            {
                string? memberName = null;
                try
                {
                    // A member whose .SAV is missing or cannot be decoded is still listed, with a
                    // null name.
                    var sav = PorCharacterFiles.Find(folder, $"{stem}.SAV");
                    if (sav != null)
                        memberName = codec.Decode(new NativeCharacter(File.ReadAllBytes(sav),
                                [], []))!.Name;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException
                    or FormatException or ArgumentException or IndexOutOfRangeException) { }
                members.Add(new SaveMember(path, stem, memberName));
            }
        }
        return members;
    }

    public sealed record SaveMember(string SaveFile, string Stem, string? Name);

    /// <summary>Writes a plan: checks for clashes first, then deletes the stale side files
    /// and writes the files.</summary>
    public static List<string> Write(ExportPlan plan, bool overwrite, CharacterLibrary? library = null)
    {
        // Looked up again in case a file appeared after planning, so the write goes to that path
        // rather than a second spelling.
        var existing = plan.Files.Select(f => f.Existing ?? PorCharacterFiles.Find(plan.Folder, f.Name)).ToList();
        // All clashes, including stale files still present, are checked before anything is deleted
        // or written, so a refused write changes nothing.
        if (!overwrite)
        {
            var clash = existing.OfType<string>()
                .Concat(plan.Stale.Where(File.Exists))
                .FirstOrDefault();
            if (clash != null) throw new IOException($"{clash} exists");
        }
        Directory.CreateDirectory(plan.Folder);
        foreach (var s in plan.Stale.Where(File.Exists)) File.Delete(s);

        for (int i = 0; i < plan.Files.Count; i++)
            File.WriteAllBytes(existing[i] ?? Path.Combine(plan.Folder, plan.Files[i].Name), plan.Files[i].Bytes);

        var touched = plan.Files.Select(f => f.Name).ToList();
        // The list file counts as touched only when a name was actually appended.
        if (plan is { ListName: { } n, Kind.ListFile: { } list } && AddToList(plan.Folder, list, n, plan.Kind.ListLineEnd))
            touched.Add(list);
        if (plan.Character is { } c)
            library?.Put(c, "export", plan.Target.Format, string.Join(" ", touched));
        return touched;
    }
}
