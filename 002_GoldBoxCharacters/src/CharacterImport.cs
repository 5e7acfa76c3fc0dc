/*
 * Turns character files into CharacterDocument lists, choosing a reader by extension, exact byte
 * size and name prefix. ReadGameFolder gets candidate files from GameFolderFiles, passes each to
 * Read and pairs every result with its path. Read sends JSON to ReadJson, whole save games to the
 * party readers and single records to the per-format readers. Native records become documents
 * through the codec registered under the matching format name.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using GoldBox.Data.Module;
using GoldBox.Data.Por;

namespace GoldBox.Characters;

public static class CharacterImport
{
    /// <summary>Everything a game's folder offers: party saves, save members and rosters.</summary>
    public static List<string> GameFolderFiles(string dir) =>
        Directory.EnumerateFiles(dir)
            .Where(f =>
            {
                // Upper-casing once lets the ordinal checks below match names in any case, so
                // savgam1.dat is tested as SAVGAM1.DAT.
                string n = Path.GetFileName(f).ToUpperInvariant();
                return (n.StartsWith("SAVGAM", StringComparison.Ordinal) && n.EndsWith(".DAT", StringComparison.Ordinal)) ||
                       (n.StartsWith("CHRDAT", StringComparison.Ordinal) && n.EndsWith(".SAV", StringComparison.Ordinal)) ||
                       n.EndsWith(".CHA", StringComparison.Ordinal) || n.EndsWith(".GUY", StringComparison.Ordinal);
            })
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Every character a folder can offer, with the file it came from.</summary>
    public static List<(string File, CharacterDocument Character)> ReadGameFolder(string dir)
    {
        var all = new List<(string, CharacterDocument)>();
        foreach (var path in GameFolderFiles(dir))
        {
            // A file that throws one of these exceptions is skipped, so one unreadable file does
            // not stop the rest, while other exception types still propagate.
            try { all.AddRange(Read(path).Select(c => (path, c))); }
            catch (Exception e) when (e is FormatException or IOException or ArgumentException
                or UnauthorizedAccessException) { }
        }
        return all;
    }

    /// <summary>Reads any of the interchange files as characters.</summary>
    public static List<CharacterDocument> Read(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException($"{path}: no such file");
        string name = Path.GetFileName(path);
        // JSON is recognised by extension alone, before any size test, so a JSON file is never
        // read as a binary record.
        if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return ReadJson(path);

        long size = new FileInfo(path).Length;
        // Save-game sizes count only with the SAVGAM prefix, and a file of one of these sizes
        // under another name matches no record size, so it ends in the exception below.
        if (size == 13137 && name.StartsWith("SAVGAM", StringComparison.OrdinalIgnoreCase))
            return PorCharacterFiles.ReadSaveGameParty(path).Select(n => Decode("por-dos", n)).ToList();
        if (size == 13149 && name.StartsWith("SAVGAM", StringComparison.OrdinalIgnoreCase))
            return CotabCharacterFiles.ReadSaveGameParty(path).Select(n => Decode("cotab-dos", n)).ToList();
        if (size == 13141 && name.StartsWith("SAVGAM", StringComparison.OrdinalIgnoreCase))
            return PorAmigaCharacterFiles.ReadSaveGameParty(path).Select(n => Decode("por-amiga", n)).ToList();

        // Any size other than 285, 288 or 422 gets null from ByRecordSize, which fails all three
        // property patterns.
        if (CharacterFormats.ByRecordSize((int)size) is { Format: "por-amiga" })
            return [Decode("por-amiga", PorAmigaCharacterFiles.Read(path))];
        if (CharacterFormats.ByRecordSize((int)size) is { Format: "por-dos" })
            return [Decode("por-dos", PorCharacterFiles.Read(path))];
        if (CharacterFormats.ByRecordSize((int)size) is { Format: "cotab-dos" })
            return [Decode("cotab-dos", CotabCharacterFiles.Read(path))];
        throw new FormatException($"{path}: not a character file the manager knows ({size} bytes)");
    }

    private static CharacterDocument Decode(string format, NativeCharacter n) =>
        CharacterFormats.Get(format).Decode(n)!;

    private static List<CharacterDocument> ReadJson(string path)
    {
        var o = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                ?? throw new FormatException($"{path}: not a JSON object");
        // The format tag is tried first. Without a known tag, an object holding both party and
        // module is read as an engine save, and one holding raw is read as a single saved record,
        // both decoded as por-dos.
        return o["format"]?.GetValue<string>() switch
        {
            "goldbox-character/1" => [CharacterLibrary.Read(path)],
            "goldbox-party/1" => CharacterLibrary.ReadParty(path).Members,
            _ when o.ContainsKey("party") && o.ContainsKey("module") =>
                PorCharacterFiles.ReadEngineSaveParty(path).Select(n => Decode("por-dos", n)).ToList(),
            _ when o.ContainsKey("raw") =>
                [Decode("por-dos", PorCharacterFiles.FromSaved(
                    o.Deserialize<SavedCharacter>(ModuleJson.Options)!))],
            _ => throw new FormatException($"{path}: not a character, party, engine save or roster file"),
        };
    }
}
