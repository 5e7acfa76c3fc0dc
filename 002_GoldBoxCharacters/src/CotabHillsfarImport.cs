using System.Buffers.Binary;
using GoldBox.Data.Por;

namespace GoldBox.Characters;

/// <summary>
/// The second game (Cotab) taking in a character from a .HIL file. The .HIL holds the
/// character in the game's 285-byte record layout; what the .HIL's game changed — abilities, hit points,
/// experience and money — is merged into the Cotab character of the same name (its .GUY), or
/// into the game's character of that name (its .CHA, converted as the second game's Add > Pool does), or the
/// .HIL itself is converted into a new Cotab character. Every path ends trained: each class rises
/// to the level its share of the experience reaches, and the derived stats are rebuilt.
/// </summary>
public static class CotabHillsfarImport
{
    /// <summary>Where the Hillsfar character went. The two families' file names are the same
    /// targets under other words: Guy is the Cotab character, Cha the game's one.</summary>
    public enum ImportPath
    {
        /// <summary>Merged into the Cotab character of that name.</summary>
        Cotab,
        /// <summary>Merged into the game's character of that name, converted first.</summary>
        Por,
        /// <summary>No character to merge into: a new Cotab character.</summary>
        New,
        Guy = Cotab,
        Cha = Por,
    }

    /// <summary>The Cotab character that results, the way it was reached, and what the import
    /// did to it, one line each.</summary>
    public sealed record Result(NativeCharacter Character, ImportPath Path, IReadOnlyList<string> Notes);

    /// <summary>The file extension of a Hillsfar character.</summary>
    private const string Extension = ".HIL";

    /// <summary>The Hillsfar files of a folder with the name each holds, ordered by file name.
    /// A file of another size is not a Hillsfar character and is left out.</summary>
    public static List<(string File, string Name)> FolderFiles(string folder) =>
        Directory.EnumerateFiles(folder)
            .Where(f => f.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
                && new FileInfo(f).Length == CotabPorImport.PorSize)
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(f => (f, PorCharacterCodec.Name(File.ReadAllBytes(f))))
            .ToList();

    /// <summary>As Cotab does it: the .HIL merged into the Cotab character of the same name
    /// beside it (NAME.GUY with its .SWG/.FX), else into the game's one (NAME.CHA with its
    /// .ITM/.SPC), else taken in as a new character.</summary>
    public static Result FromFolder(string file, CotabProgram cotab)
    {
        var hil = File.ReadAllBytes(file);
        var name = Name(hil, file);
        var dir = Path.GetDirectoryName(Path.GetFullPath(file))!;
        // A file under the stem that holds another name (two names can share eight letters) is
        // not this character.
        NativeCharacter? Beside(string stem, int size, Func<string, NativeCharacter> read) =>
            PorCharacterFiles.Find(dir, stem) is { } path && new FileInfo(path).Length == size
                && read(path) is var n && string.Equals(PorCharacterCodec.Name(n.Record), name, StringComparison.OrdinalIgnoreCase)
                ? n : null;
        var guy = Beside(CotabCharacterFiles.Stem(name) + ".GUY", CotabCharacterCodec.RecordSize, CotabCharacterFiles.Read);
        var pc = guy == null
            ? Beside(PorRoster.DosStem(name) + ".CHA", PorCharacterCodec.RecordSize, PorCharacterFiles.Read)
            : null;
        return Import(hil, cotab, guy, pc);
    }

    /// <summary>The .HIL's bytes merged into <paramref name="guy"/> (a Cotab character) when
    /// given, else into <paramref name="pc"/> (a character of the game, converted first), else made a
    /// new Cotab character; then trained.</summary>
    public static Result Import(byte[] file, CotabProgram cotab, NativeCharacter? guy, NativeCharacter? pc)
    {
        var name = Name(file, "the Hillsfar file");
        var notes = new List<string>();
        // The Hillsfar character in the second game's layout: abilities held to the race's limits
        // as the import from the game holds them.
        var hil = CotabPorImport.Convert(new NativeCharacter(file, [], []), cotab);
        NativeCharacter target;
        ImportPath path;
        if (guy != null)
        {
            if (guy.Record.Length != CotabCharacterCodec.RecordSize)
                throw new FormatException($"a Cotab character record is {CotabCharacterCodec.RecordSize} bytes, this one {guy.Record.Length}");
            (target, path) = (guy, ImportPath.Cotab);
        }
        else if (pc != null)
        {
            target = CotabPorImport.Convert(pc, cotab);
            path = ImportPath.Por;
            notes.Add($"{PorCharacterCodec.Name(pc.Record)} converted from the game as the second game's Add > Pool does"
                + (pc.Items.Count > 0 ? $" ({pc.Items.Count} items stay behind)" : ""));
        }
        else
        {
            (target, path) = (hil, ImportPath.New);
            notes.Add($"no character of the game or the second game named {name}: a new one from the Hillsfar record");
        }

        var r = target.Record.ToArray();
        if (path != ImportPath.New)
        {
            // Base and current abilities with exceptional strength (0x10-0x1D), maximum HP,
            // rolled HP, current HP, experience, then the seven money words from the game's layout.
            Array.Copy(hil.Record, 0x10, r, 0x10, 14);
            r[0x78] = hil.Record[0x78];
            r[0x12C] = hil.Record[0x12C];
            r[0x1A4] = hil.Record[0x1A4];
            Array.Copy(hil.Record, 0x127, r, 0x127, 4);
            Array.Copy(file, 0x88, r, 0xFB, 14);
            notes.Add("abilities, hit points, experience and money taken from Hillsfar");
        }
        notes.AddRange(Train(r, cotab));

        var trained = new NativeCharacter(r, [.. target.Items.Select(i => i.ToArray())], target.Effects);
        // The stats pass over items needs the second game's ITEMS file; without it only the class stats
        // are rebuilt.
        if (trained.Items.Count == 0 || cotab.BaseItems != null)
            trained = CotabPorImport.RecalcLoad(trained, cotab, CotabPorImport.LoadFixes.Faithful);
        else
        {
            CotabPorImport.RecalcClassStats(r, cotab, CotabPorImport.LoadFixes.Faithful.ThiefResidue);
            notes.Add("no ITEMS file in the second game's folder: the item stats are left as they were");
        }
        return new Result(trained, path, notes);
    }

    /// <summary>Raises each class (the record's class code) to the highest level up to 12 whose
    /// experience threshold its share of the experience reaches; levels never fall. A negative
    /// threshold marks a level the program does not offer.</summary>
    private static List<string> Train(byte[] r, CotabProgram cotab)
    {
        var notes = new List<string>();
        var classes = PorCharacterCodec.ClassesOf(r[0x75]);
        if (classes.Count == 0) return notes;
        long share = BinaryPrimitives.ReadUInt32LittleEndian(r.AsSpan(0x127)) / classes.Count;
        foreach (var cls in classes)
        {
            int slot = PorCharacterCodec.Slot(cls), level = (sbyte)r[0x109 + slot], reached = level;
            for (int l = level + 1; l <= 12; l++)
            {
                int at = CotabProgram.Experience + slot * 99 + l * 4;
                int need = cotab.At(at) | cotab.At(at + 1) << 8 | cotab.At(at + 2) << 16 | cotab.At(at + 3) << 24;
                if (need < 0 || need > share) break;
                reached = l;
            }
            if (reached == level) continue;
            r[0x109 + slot] = (byte)reached;
            notes.Add($"trained: {cls} {level} → {reached}");
        }
        return notes;
    }

    /// <summary>The Hillsfar character's name; a file of another size is refused.</summary>
    private static string Name(byte[] hil, string what) => hil.Length == CotabPorImport.PorSize
        ? PorCharacterCodec.Name(hil)
        : throw new FormatException($"{what}: a Hillsfar character is {CotabPorImport.PorSize} bytes, this one {hil.Length}");
}
