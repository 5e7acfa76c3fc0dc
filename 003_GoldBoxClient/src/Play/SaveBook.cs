using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using GoldBox.Data.Module;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play;

/// <summary>
/// The save slots the Load and Save pages show – the original ten, the further slots K through Z and
/// the autosave rotation – and the backups kept of them.
/// </summary>
public sealed class SaveBook
{
    public const string MoreFolder = "more";
    public const string AutoFolder = "auto";
    public const string BackupFolder = "backups";
    public const string NotesFile = "notes.json";

    /// <summary>The QoL section key this book claims.</summary>
    public const string QolKey = "saves";

    public SaveBook(ClientSettings settings, string folder)
    {
        Settings = settings;
        Folder = folder;
    }

    public string Folder { get; }

    /// <summary>The client settings the pages follow.</summary>
    public ClientSettings Settings { get; }

    /// <summary>The original save for a slot 'A' through 'J', or <c>null</c> when there is none.</summary>
    public Func<char, string?>? OriginalSlot { get; init; }

    /// <summary>The module's area document for a block, used to name a save's place.</summary>
    public Func<int, AreaDocument>? ModuleArea { get; init; }

    /// <summary>
    /// Matches the 19-character AREA column the page header pads to, so GAME TIME stays aligned.
    /// </summary>
    public const int AreaWidth = 19;

    /// <summary>
    /// The place a save stands, as its row shows it: the overland name for location types 2 to 4,
    /// the map's name otherwise, else the area's own name or its block number – upper-cased and cut
    /// to <see cref="AreaWidth"/>.
    /// </summary>
    public static string AreaName(int locationType, int map, int block, Func<int, AreaDocument>? area)
    {
        var document = area?.Invoke(block);
        // Location types 2 to 4 take the overland name. Any other type looks up the map in
        // MapNames and gets null when the map is absent.
        var title = locationType is >= 2 and <= 4
            ? document?.Overland?.Name
            : document?.MapNames?.GetValueOrDefault(map);
        // Fallback order is title, then the area's own name, then the block. With no document at
        // all, block 12 reads "AREA 12".
        var name = !string.IsNullOrEmpty(title) ? title : document?.Name is { Length: > 0 } d ? d : $"AREA {block}";
        name = name.ToUpperInvariant();
        // A 25-character name keeps only its first 19 characters.
        return name.Length <= AreaWidth ? name : name[..AreaWidth];
    }

    /// <summary>Whether the Save Game page is enabled.</summary>
    public bool PageOn => Settings.SavePageOn;

    /// <summary>The original ten slots, A through J.</summary>
    public static bool IsOriginalSlot(char c) { return char.ToUpperInvariant(c) is >= 'A' and <= 'J'; }

    /// <summary>The further slots, K through Z.</summary>
    public static bool IsMoreSlot(char c) { return char.ToUpperInvariant(c) is >= 'K' and <= 'Z'; }
    /// <summary>
    /// Autosave slots are the digits '1' to '9'. They have no case, so no upper-casing is needed.
    /// </summary>
    public static bool IsAutosave(char c) => c is >= '1' and <= '9';

    /// <summary>
    /// A positive number stands in for the slot, so backup 4 of slot 'c' is labelled "4" and the
    /// slot itself "C".
    /// </summary>
    public static string Label(char slot, int number = 0) =>
        number > 0 ? number.ToString() : char.ToUpperInvariant(slot).ToString();

    /// <summary>The letter an engine save is built under – the slot itself when it is one of the
    /// original ten, 'A' otherwise.</summary>
    public static char BuildLetter(char slot) => IsOriginalSlot(slot) ? slot : 'A';

    /// <summary>A save written outside the original slots drops the slot its Por section records.</summary>
    public static EngineSaveDocument Finish(EngineSaveDocument save, char slot) =>
        !IsOriginalSlot(slot) && save.Por is { } por ? save with { Por = por with { Slot = null } } : save;

    /// <summary>
    /// Where a slot's save is written – <c>auto-&lt;n&gt;.json</c> under the autosave folder, the
    /// further slots under their own folder, the original ten in the folder itself.
    /// </summary>
    public string WritePath(char slot) =>
        IsAutosave(slot) ? Path.Combine(Folder, AutoFolder, $"auto-{slot}.json")
        : IsMoreSlot(slot) ? Path.Combine(Folder, MoreFolder, PorEngineSave.FileName(slot))
        : Path.Combine(Folder, PorEngineSave.FileName(slot));

    /// <summary>The file a slot's save is read from, or <c>null</c> when the slot is empty.</summary>
    public string? PathOf(char slot)
    {
        // An original save from OriginalSlot wins over a file written in the folder. The file is
        // used only when the callback is absent or returns null.
        if (IsOriginalSlot(slot))
            return OriginalSlot?.Invoke(char.ToUpperInvariant(slot))
                ?? (File.Exists(WritePath(slot)) ? WritePath(slot) : null);
        if (IsMoreSlot(slot) || IsAutosave(slot))
            return File.Exists(WritePath(slot)) ? WritePath(slot) : null;
        // Any other character, such as '0', never has a save.
        return null;
    }

    /// <summary>The note the next write gives the backup it makes.</summary>
    public string? PendingNote { get; set; }

    /// <summary>The slot and kind of the save being written.</summary>
    public (char Slot, string Kind)? Writing { get; set; }

    public bool Anywhere { get; set; }

    /// <summary>Writes a save into a slot, first moving any save already there to the backups.</summary>
    public string Write(char slot, EngineSaveDocument save)
    {
        var path = WritePath(slot);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Autosaves are overwritten without a backup. Backup moves the old file away, so the
            // path is free for the write.
            if (Settings.SaveBackups && !IsAutosave(slot) && File.Exists(path))
                Backup(slot, path, PendingNote);
            PorEngineSave.Write(path, save);
            return path;
        }
        finally
        {
            // Cleared even when the write throws, so a note or kind never carries over to a later
            // write.
            PendingNote = null;
            Writing = null;
        }
    }

    /// <summary>The section written into a save: the kind of write and, outside the original slots, the slot.</summary>
    public JsonNode? QolSection()
    {
        if ((!Settings.SavePageOn && !Settings.SaveAnywhere) || Writing is not var (slot, kind))
            return null;
        var section = new JsonObject { ["kind"] = kind };
        // Only slots outside A to J record their slot here, matching Finish, which drops the Por
        // slot for them.
        if (!IsOriginalSlot(slot))
            section["slot"] = slot.ToString();
        return section;
    }

    /// <summary>
    /// The read handler ignores the section; it is only ever written.
    /// </summary>
    public void Register(QolSaveSections qol) =>
        qol.Register(QolKey, QolSection, _ => { }, null);

    /// <summary>The next autosave slot – the first empty one, else the oldest.</summary>
    public char NextAutosave()
    {
        // A setting of 0 still rotates through slot '1'. Anything above 9 is capped, since slots
        // are single digits.
        var count = Math.Clamp(Settings.Autosaves, 1, 9);
        var oldest = '1';
        var oldestTime = DateTime.MaxValue;
        for (var n = 1; n <= count; n++)
        {
            var slot = (char)('0' + n);
            var path = WritePath(slot);
            if (!File.Exists(path))
                return slot;
            var written = File.GetLastWriteTimeUtc(path);
            if (written < oldestTime)
            {
                oldestTime = written;
                oldest = slot;
            }
        }
        // Reached only when every slot has a file. On equal times the lower slot is kept, since
        // only a strictly older file replaces it.
        return oldest;
    }

    public IEnumerable<char> SaveSlots() =>
        Enumerable.Range('A', Settings.MoreSaveSlots ? 26 : 10).Select(i => (char)i);

    public SaveEntry? Entry(char slot) =>
        PathOf(slot) is { } path ? Describe(slot, path) : null;

    public IReadOnlyList<SaveEntry> LoadEntries()
    {
        // All 26 letters are scanned whatever MoreSaveSlots says, so K to Z saves stay loadable.
        // Autosaves come last, and PickLoad's heading relies on that.
        var entries = Enumerable.Range('A', 26).Select(i => (char)i).Select(Entry).OfType<SaveEntry>().ToList();
        entries.AddRange(Autosaves());
        return entries;
    }

    /// <summary>The autosaves, newest first.</summary>
    public IEnumerable<SaveEntry> Autosaves() =>
        Enumerable.Range('1', 9).Select(i => (char)i)
            .Select(c => PathOf(c) is { } path ? Describe(c, path) : null)
            .OfType<SaveEntry>()
            .OrderByDescending(e => e.Written);

    public SaveEntry Describe(char slot, string path, int number = 0, string? note = null)
    {
        // Local time is used for display, while NextAutosave compares UTC times.
        var written = File.GetLastWriteTime(path);
        try
        {
            var game = PorEngineSave.IsEngineSave(path)
                ? PorEngineSave.ToSaveGame(PorEngineSave.Read(path))
                : new PorSaveGame(File.ReadAllBytes(path));
            return new SaveEntry(slot, path, AreaName(game.LocationType, game.ScriptId, game.CurrentBlock, ModuleArea), Time(game), written, note, number);
        }
        catch (Exception e) when (e is IOException or FormatException or JsonException
            or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return new SaveEntry(slot, path, "UNREADABLE", "", written, note, number);
        }
    }

    /// <summary>The game time a save stands at.</summary>
    public static string Time(PorSaveGame sg)
    {
        // Each cell is one byte past offset 198, kept to 0 to 255. Cells 6 to 1 of 3,7,12,8,4,5
        // read "3.07.12 08:45".
        int Cell(int i) => sg.Area4900[198 + i] & 255;
        return string.Create(CultureInfo.InvariantCulture,
            $"{Cell(6)}.{Cell(5):00}.{Cell(4):00} {Cell(3):00}:{Cell(2)}{Cell(1)}");
    }

    private string BackupDir => Path.Combine(Folder, BackupFolder);

    /// <summary>
    /// Lower-cased so 'C' and 'c' share backups. Slot 'C', backup 3 is "c.3.json".
    /// </summary>
    private static string BackupName(char slot, int n) => $"{char.ToLowerInvariant(slot)}.{n}.json";

    private List<int> BackupNumbers(char slot)
    {
        if (!Directory.Exists(BackupDir))
            return [];
        var prefix = $"{char.ToLowerInvariant(slot)}.";
        // The slice strips the prefix and ".json". NumberStyles.None rejects signs and spaces, so
        // names like "c.x.json" become 0 and are dropped. Numeric order puts 10 after 9, which
        // Backup depends on.
        return Directory.EnumerateFiles(BackupDir, prefix + "*.json")
            .Select(Path.GetFileName)
            .Select(n => n![prefix.Length..^5])
            .Select(s => int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var k) ? k : 0)
            .Where(k => k > 0)
            .Order()
            .ToList();
    }

    /// <summary>The backups' notes, keyed by backup file name.</summary>
    public SortedDictionary<string, string> Notes()
    {
        var path = Path.Combine(BackupDir, NotesFile);
        try
        {
            // A missing file, unreadable JSON or a JSON null all give an empty set.
            if (File.Exists(path) && JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) is { } read)
                return new SortedDictionary<string, string>(read, StringComparer.Ordinal);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("save notes not read (" + e.Message + ")");
        }
        return new SortedDictionary<string, string>(StringComparer.Ordinal);
    }

    private void WriteNotes(SortedDictionary<string, string> notes)
    {
        Directory.CreateDirectory(BackupDir);
        File.WriteAllText(Path.Combine(BackupDir, NotesFile),
            JsonSerializer.Serialize(notes, new JsonSerializerOptions { WriteIndented = true }));
    }

    private void Backup(char slot, string path, string? note)
    {
        Directory.CreateDirectory(BackupDir);
        var numbers = BackupNumbers(slot);
        // One above the highest number, so gaps are never reused: backups 1, 2 and 5 give 6, and
        // none gives 1.
        var name = BackupName(slot, (numbers.Count >= 1 ? numbers[^1] : 0) + 1);
        // A move rather than a copy, leaving the slot empty for the caller's write or copy.
        File.Move(path, Path.Combine(BackupDir, name));
        // The notes file is only rewritten when there is a note to add.
        if (!string.IsNullOrEmpty(note))
        {
            var notes = Notes();
            notes[name] = note;
            WriteNotes(notes);
        }
    }

    /// <summary>A slot's backups, newest first.</summary>
    public IReadOnlyList<SaveEntry> Backups(char slot)
    {
        var notes = Notes();
        return [.. BackupNumbers(slot).AsEnumerable().Reverse().Select(n =>
            Describe(slot, Path.Combine(BackupDir, BackupName(slot, n)), n,
                notes.TryGetValue(BackupName(slot, n), out var note) ? note : null))];
    }

    /// <summary>Puts a backup back in its slot, keeping the save it replaces as a backup of its own.</summary>
    public void Restore(SaveEntry backup)
    {
        var path = WritePath(backup.Slot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // File.Copy does not overwrite, so the current save must be moved out first. This backup
        // is made whatever SaveBackups says. The copy leaves the restored backup in place.
        if (File.Exists(path))
            Backup(backup.Slot, path, $"BEFORE RESTORE OF {backup.Number}");
        File.Copy(backup.Path, path);
    }

    public static readonly int[] AutosaveCounts = [0, 3, 5, 9];
}
