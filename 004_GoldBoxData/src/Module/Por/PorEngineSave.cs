using GoldBox.Data.Por;

namespace GoldBox.Data.Module.Por;

/// <summary>
/// One party of the Pool of Radiance as an engine save, and the way back:
/// the saved memory regions, the position, the script, each character's
/// files and the save clock, with the original save block's own fields kept
/// so that <see cref="ToSavgam"/> rebuilds the block. The reading side is
/// <see cref="FromOriginal"/>, fed by <see cref="FromFolders"/> or by a
/// loaded party. A script block handed in is compared against the save's
/// script area.
/// </summary>
public static class PorEngineSave
{
    /// <summary>
    /// The slot letter is lower-cased: 'C' gives "c.json".
    /// </summary>
    public static string FileName(char letter) => char.ToLowerInvariant(letter) + ".json";

    /// <summary>This module's recorded identity: the main archive's id and
    /// version, and the modules' content hash.</summary>
    public static SaveModuleRef Identity(ModuleResolver modules) => new()
    {
        Id = modules.Main.Manifest.Id,
        Version = modules.Main.Manifest.Version,
        ContentHash = ModuleContentHash.Of(modules),
    };

    /// <summary>The identity of whatever content is on disk: a Pool of
    /// Radiance module's own, anything else none.</summary>
    public static SaveModuleRef Identity(GoldBox.Data.Games.IGameContent content)
        => content is PorModule m ? Identity(m.Modules) : new SaveModuleRef { Id = "por" };

    /// <summary>
    /// A SAVGAM A..J block and the party's .SAV/.ITM/.SPC files, read by
    /// name: the reading side. Bytes past the last whole subrecord are kept,
    /// so <see cref="ToOriginalFiles"/> gives the original files back.
    /// </summary>
    public static EngineSaveDocument FromOriginal(
        byte[] savgam, Func<string, byte[]?> readFile,
        SaveModuleRef module,
        Func<int, int, byte[]>? scriptBlock = null, SourceRef? source = null,
        GoldBox.Core.Ecl.Profiles.EclProfile? profile = null)
    {
        var sg = new GoldBox.Data.Por.PorSaveGame(savgam);
        List<SavedCharacter>? party = null;
        if (readFile != null)
        {
            // With no file reader the party stays null, not empty.
            party = [];
            foreach (var stem in sg.PartyFileStems)
            {
                var sav = readFile(stem + ".SAV");
                // A stem without a .SAV file is left out, so the party can be shorter than the
                // save's stem list.
                if (sav == null) continue;
                // Items are cut into 63-byte records and effects into 9-byte records. A missing
                // file leaves the list null, so no such file is written back.
                var (items, itemsTail) = Split(readFile(stem + ".ITM"), 63);
                var (effects, effectsTail) = Split(readFile(stem + ".SPC"), 9);
                party.Add(Member(stem, sav, items, effects)
                    with { ItemsTrailing = itemsTail, EffectsTrailing = effectsTail });
            }
        }

        return FromSaveGame(savgam, sg, party, module, scriptBlock, source, profile, SlotOfFile(source?.Container));
    }

    /// <summary>
    /// Only an 11-character SAVGAM&lt;letter&gt;.DAT name gives a slot; "savgamc.dat" gives "C".
    /// </summary>
    private static string? SlotOfFile(string? name) =>
        name is { Length: 11 } n && n.StartsWith("SAVGAM", StringComparison.OrdinalIgnoreCase)
                                 && n.EndsWith(".DAT", StringComparison.OrdinalIgnoreCase)
                                 && char.ToUpperInvariant(n[6]) is >= 'A' and <= 'J'
            ? char.ToUpperInvariant(n[6]).ToString()
            : null;

    /// <summary>
    /// From a loaded party: the save block, and the loaded party's records
    /// named by the save's own file stems.
    /// </summary>
    public static EngineSaveDocument FromOriginal(
        byte[] savgam, GoldBox.Core.Ecl.EclParty party,
        SaveModuleRef module,
        Func<int, int, byte[]>? scriptBlock = null,
        GoldBox.Core.Ecl.Profiles.EclProfile? profile = null)
    {
        var sg = new GoldBox.Data.Por.PorSaveGame(savgam);
        // Members past the save's stem list get a null stem; ToOriginalFiles then names them by
        // slot and position.
        var members = party == null ? null : party.Members.Select((c, i) =>
            Member(i < sg.PartyFileStems.Count ? sg.PartyFileStems[i] : null,
                c.Record,
                c.Items.Count > 0 ? [.. c.Items] : null,
                c.Effects.Count > 0 ? [.. c.Effects] : null)).ToList();
        return FromSaveGame(savgam, sg, members, module, scriptBlock, null, profile, null);
    }

    /// <summary>
    /// From the game's own folders, by its file names: the first folder that
    /// has the file wins, names compared regardless of case.
    /// </summary>
    public static EngineSaveDocument FromFolders(
        byte[] savgam, string? fileName, SaveModuleRef module,
        Func<int, int, byte[]>? scriptBlock, params string[] folders)
    {
        // One directory scan per folder, not one per file name.
        var maps = folders.Where(Directory.Exists).Select(d =>
            Directory.EnumerateFiles(d).GroupBy(f => Path.GetFileName(f).ToUpperInvariant())
                .ToDictionary(g => g.Key, g => g.First()))
            .ToList();
        // Folders are searched in the order given, and folders that do not exist were already
        // skipped.
        string? Lookup(string name) =>
            maps.Select(m => m.TryGetValue(name.ToUpperInvariant(), out var p) ? p : null)
                .FirstOrDefault(p => p != null);

        return FromOriginal(
            savgam, name => Lookup(name) is { } p ? File.ReadAllBytes(p) : null,
            module, scriptBlock,
            fileName == null ? null : new SourceRef { Container = Path.GetFileName(fileName).ToUpperInvariant() });
    }

    private static EngineSaveDocument FromSaveGame(
        byte[] savgam, GoldBox.Data.Por.PorSaveGame sg, List<SavedCharacter>? party,
        SaveModuleRef module, Func<int, int, byte[]>? scriptBlock,
        SourceRef? source, GoldBox.Core.Ecl.Profiles.EclProfile? profile,
        string? fileSlot)
    {
        // Cells by their address in the 4900 bank.
        ushort Cell(int a) => sg.Area4900[a - 18688];

        // The default profile goes through the same layout check as a given one.
        profile ??= GoldBox.Core.Ecl.Profiles.EclProfiles.Default;
        // Only a profile that saves the script bytes and has no handlers
        // matches PoR's save layout.
        if (!profile.ScriptBytesSaved || profile.Handlers != GoldBox.Core.Ecl.Profiles.EclHandlerSet.None)
            throw new NotSupportedException(
                "VM profile " + profile.Name + ": not PoR's save layout");

        var regions = new List<SavedRegion>();
        foreach (var r in profile.Regions.Where(r => r.Saved))
            regions.Add(new SavedRegion
            {
                Name = r.Name,
                Start = r.Start,
                CellBits = r.CellBits,
                Cells = RegionBytes(savgam, r.Name),
            });

        // Without a script block the script comparison is skipped.
        var script = scriptBlock?.Invoke(sg.Disk, sg.ScriptId);
        // Null when no script block was handed in; true only when the block matches the save's
        // script area byte for byte.
        bool? original = script == null ? null : sg.ScriptAreaMismatches(script) == 0;

        // The slot letter: from the source file's name, else from the first
        // party file's CHRDAT<letter> stem.
        string? slot = fileSlot ??
            (sg.PartyFileStems.FirstOrDefault() is { Length: 8 } first && first.StartsWith("CHRDAT", StringComparison.Ordinal)
                && first[6] is >= 'A' and <= 'J'
                    ? first[6].ToString()
                    : null);

        return new EngineSaveDocument
        {
            FormatVersion = "0.1",
            Module = module,
            Vm = profile.Name,
            Memory = regions,
            Position = new SavedPosition
            {
                X = sg.X, Y = sg.Y, Facing = sg.Facing,
                WallAhead = sg.WallAhead, EventByte = sg.EventByte,
            },
            Script = new SavedScript
            {
                Key = KeyRef.Of(ResourceKey.Script(sg.ScriptId)),
                Disk = sg.Disk,
                MatchesModule = original,
            },
            Party = party,
            Clock = new SaveClock
            {
                Year = Cell(18892), Month = Cell(18891), Day = Cell(18890),
                Hour = Cell(18889), Minute = Cell(18888) * 10 + Cell(18887),
            },
            Por = new PorSaveLayout
            {
                Slot = slot,
                Disk = sg.Disk,
                LocationType = sg.LocationType,
                InterfaceState = sg.InterfaceState,
                PartySize = sg.PartySize,
                NameSlots = savgam[PorSaveGame.OffNames..PorSaveGame.Size],
            },
            Source = source,
        };
    }

    private static SavedCharacter Member(string? stem, byte[] record, List<byte[]>? items, List<byte[]>? effects)
    {
        RecordDocument Record(RecordFieldCodec codec, byte[] r) => new()
        {
            // Decoded where the codec defines it; whatever is not the codec's
            // size rides on the raw bytes alone.
            Fields = r.Length == codec.RecordSize ? codec.Decode(r) : null,
            Raw = [.. r],
        };
        return new SavedCharacter
        {
            Stem = stem,
            Fields = record.Length == PorRecordFields.Creature.RecordSize
                ? PorRecordFields.Creature.Decode(record)
                : null,
            Raw = [.. record],
            Items = items?.Select(r => Record(PorRecordFields.Item, r)).ToList(),
            Effects = effects?.Select(r => Record(PorRecordFields.Effect, r)).ToList(),
        };
    }

    /// <summary>A file cut into records of the given size; the bytes past
    /// the last whole record are set aside for the round trip.</summary>
    internal static (List<byte[]>? Records, byte[]? Trailing) Split(byte[]? file, int size)
    {
        if (file == null) return (null, null);
        // Integer division drops the partial record; for example a 130-byte file at size 63 gives
        // 2 records and 4 trailing bytes. An empty file gives no records and no trailing bytes.
        var count = file.Length / size;
        var records = Enumerable.Range(0, count)
            .Select(k => file[(k * size)..((k + 1) * size)]).ToList();
        // Trailing is null only when the file splits evenly, so an even file rebuilds without
        // extra bytes.
        return (records, file.Length % size == 0 ? null : file[(count * size)..]);
    }

    /// <summary>
    /// Only these four regions have offsets in the block; they match RegionOffset.
    /// </summary>
    private static byte[] RegionBytes(byte[] s, string name) => name switch
    {
        "4900" => s[PorSaveGame.Off4900..PorSaveGame.Off6B00],
        "6B00" => s[PorSaveGame.Off6B00..PorSaveGame.Off9700],
        "9700" => s[PorSaveGame.Off9700..PorSaveGame.OffScript],
        "script" => s[PorSaveGame.OffScript..PorSaveGame.OffPosition],
        // A saved region the format defines no offsets for is refused.
        _ => throw new NotSupportedException("region " + name + " is not in PoR's save"),
    };

    private const int AreaStart = PorSaveGame.OffPosition;
    private const int HeaderModuleLength = 328;

    /// <summary>Where each saved region starts in the save block.</summary>
    private static int RegionOffset(string name) => name switch
    {
        "4900" => PorSaveGame.Off4900,
        "6B00" => PorSaveGame.Off6B00,
        "9700" => PorSaveGame.Off9700,
        "script" => PorSaveGame.OffScript,
        _ => throw new FormatException("engine save: region " + name + " is not in PoR's save"),
    };

    /// <summary>The checks a consumer runs before accepting a save: the
    /// format version, the VM profile, the saved regions against the
    /// profile's, the PoR layout block and the module.
    /// <paramref name="module"/> null skips the module check.</summary>
    public static List<string> Check(EngineSaveDocument save, GoldBox.Core.Ecl.Profiles.EclProfile profile, SaveModuleRef? module)
    {
        var warnings = new List<string>();
        // Any 0.x version is read; anything else is refused.
        if (!save.FormatVersion.StartsWith("0.", StringComparison.Ordinal))
            // Only the 0.x formats are read.
            throw new FormatException(
                $"engine save format {save.FormatVersion} is newer than this engine reads ({"0.1"})");
        if (save.Vm != profile.Name)
            throw new FormatException("engine save is for VM profile " + save.Vm
                + ", the content runs " + profile.Name);
        var wanted = profile.Regions.Where(r => r.Saved).ToList();
        if (save.Memory.Count != wanted.Count)
            throw new FormatException(
                $"engine save has {save.Memory.Count} memory regions, profile {profile.Name} saves {wanted.Count}");
        // Regions are compared by position, so the document must list them in the profile's order.
        foreach (var (region, r) in save.Memory.Zip(wanted))
        {
            // The region's size as the profile announces it.
            var expected = (r.End - r.Start + 1) * (r.CellBits / 8);
            if (region.Name != r.Name || region.Start != r.Start || region.CellBits != r.CellBits
                || region.Cells.Length != expected)
                throw new FormatException(
                    $"engine save region {region.Name} (${region.Start:X4}, {region.CellBits} bits, "
                    + $"{region.Cells.Length} bytes) does not match the profile's {r.Name}");
        }
        if (save.Por == null)
            throw new FormatException("engine save has no PoR layout block (por)");
        if (module != null)
        {
            if (!string.Equals(save.Module.Id, module.Id, StringComparison.Ordinal))
                throw new FormatException("engine save is for module " + save.Module.Id + ", not " + module.Id);
            // The version is compared only when both sides have one.
            if (save.Module.Version is { } sv && module.Version is { } mv && sv != mv)
                throw new FormatException($"engine save is for module {save.Module.Id} version {sv}, not {mv}");
            // A different content hash only warns; the save is still accepted.
            if (save.Module.ContentHash is { } sh && module.ContentHash is { } mh && sh != mh)
                warnings.Add("[?] save made with other module content (hash differs); the saved script is used, maps and records come from this module");
        }
        return warnings;
    }

    /// <summary>
    /// The document rebuilt as the 13137-byte SAVGAM A..J block: the disk,
    /// the saved regions, the position and layout bytes, and the 328-byte
    /// name table. <paramref name="letter"/> points the character names at
    /// another slot; otherwise the name table keeps its stored value.
    /// </summary>
    public static byte[] ToSavgam(EngineSaveDocument save, char? letter = null)
    {
        var por = save.Por ?? throw new FormatException("engine save has no PoR layout block (por)");
        // The block is 13137 bytes: the disk byte, the regions (2048 + 2048 + 1024 + 7680 bytes,
        // ending at 12801), eight position and layout bytes (12801..12808), then the 328-byte name
        // table at 12809.
        var s = new byte[PorSaveGame.Size];
        s[0] = (byte)por.Disk;
        foreach (var r in save.Memory)
        {
            var at = RegionOffset(r.Name);
            // A region may not reach the position bytes at 12801.
            if (at + r.Cells.Length > AreaStart) throw new FormatException("engine save region " + r.Name + " is too long");
            r.Cells.CopyTo(s, at);
        }
        var pos = save.Position;
        // Each position and layout value is written as its low byte.
        s[12801] = (byte)pos.X;
        s[12802] = (byte)pos.Y;
        s[12803] = (byte)pos.Facing;
        s[12804] = (byte)pos.WallAhead;
        s[12805] = (byte)pos.EventByte;
        s[PorSaveGame.OffLocationType] = (byte)por.LocationType;
        s[PorSaveGame.OffInterface] = (byte)por.InterfaceState;
        s[PorSaveGame.OffPartySize] = (byte)por.PartySize;
        // Handing in the same letter as the stored slot is not a rename and keeps the stored name
        // table.
        var renamed = letter != null && !string.Equals(
            por.Slot, char.ToUpperInvariant(letter.Value).ToString(), StringComparison.Ordinal);
        if (!renamed && por.NameSlots is { } slots)
        {
            // A stored name table of any other length would shift or cut off character names, so
            // it is refused.
            if (slots.Length != HeaderModuleLength)
                throw new FormatException($"engine save name slots are {slots.Length} bytes, expected {HeaderModuleLength}");
            slots.CopyTo(s, PorSaveGame.OffNames);
        }
        // Where the slot is renamed or no name table is stored, the character
        // names are written from the party's stems.
        var stems = Stems(save, letter);
        // At most eight names fit the table; any stems past the eighth are dropped.
        for (var k = 0; k < stems.Count && k < 8; k++)
        {
            // The name table holds eight 41-byte slots (8 × 41 = 328), each a length byte followed
            // by the name's characters.
            var at = PorSaveGame.OffNames + 41 * k;
            // With the stored table already copied and the slot unchanged, nothing is overwritten
            // here.
            if (!renamed && por.NameSlots != null) continue;
            s[at] = (byte)stems[k].Length;
            System.Text.Encoding.ASCII.GetBytes(stems[k]).CopyTo(s, at + 1);
        }
        return s;
    }

    private static List<string> Stems(EngineSaveDocument save, char? letter)
    {
        var por = save.Por!;
        if (letter != null && !string.Equals(
                por.Slot, char.ToUpperInvariant(letter.Value).ToString(), StringComparison.Ordinal)
            || por.NameSlots == null)
        {
            // Without a letter or a stored one-letter slot, the stems are named for slot A.
            var slotLetter = letter ?? (por.Slot is { Length: 1 } only ? only[0] : 'A');
            // Stems are numbered from 1, up to the party size but never more than eight.
            return Enumerable.Range(1, Math.Min(por.PartySize, 8))
                .Select(n => GoldBox.Data.Por.PorSaveGame.Stem(slotLetter, n)).ToList();
        }
        // A scratch block with only the name table and party size filled in, so the stems come
        // back as PorSaveGame reads them from a save block.
        var s = new byte[PorSaveGame.Size];
        por.NameSlots.CopyTo(s, PorSaveGame.OffNames);
        s[PorSaveGame.OffPartySize] = (byte)por.PartySize;
        return new GoldBox.Data.Por.PorSaveGame(s).PartyFileStems.ToList();
    }

    /// <summary>
    /// The document re-encoded as original files: the SAVGAM A..J block and
    /// the party's .SAV/.ITM/.SPC files, each subrecord file its records'
    /// bytes followed by the kept trailing bytes.
    /// </summary>
    public static IReadOnlyList<(string Name, byte[] Bytes)> ToOriginalFiles(EngineSaveDocument save, char? letter = null)
    {
        var por = save.Por ?? throw new FormatException("engine save has no PoR layout block (por)");
        var renamed = letter != null && !string.Equals(
            por.Slot, char.ToUpperInvariant(letter.Value).ToString(), StringComparison.Ordinal);
        // Unlike ToSavgam, file names need a letter, so a missing one is an error here.
        var slotLetter = letter ?? (por.Slot is { Length: 1 } only ? only[0]
            : throw new FormatException("engine save has no slot letter: give one"));
        var files = new List<(string Name, byte[] Bytes)>
        {
            (GoldBox.Data.Por.PorSaveGame.FileName(slotLetter), ToSavgam(save, letter)),
        };
        var party = save.Party ?? [];
        // Only the first eight members get files, matching the eight name slots.
        for (var k = 0; k < party.Count && k < 8; k++)
        {
            var ch = party[k];
            // The stored stem, or the slot's own name when renamed or missing.
            var stem = renamed || ch.Stem == null
                ? GoldBox.Data.Por.PorSaveGame.Stem(slotLetter, k + 1)
                : ch.Stem;
            files.Add((stem + ".SAV", ch.Raw));
            if (ch.Items != null)
                files.Add((stem + ".ITM",
                    [.. ch.Items.SelectMany(r => r.Raw), .. ch.ItemsTrailing ?? []]));
            if (ch.Effects != null)
                files.Add((stem + ".SPC",
                    [.. ch.Effects.SelectMany(r => r.Raw), .. ch.EffectsTrailing ?? []]));
        }
        return files;
    }

    /// <summary>The document's party as an EclParty, in file order, each
    /// record at the 285-byte roster size, the first member current.</summary>
    public static GoldBox.Core.Ecl.EclParty? Party(EngineSaveDocument save)
    {
        if (save.Party == null) return null;
        var party = new GoldBox.Core.Ecl.EclParty();
        foreach (var m in save.Party)
        {
            // The raw record is copied, so the live character does not share the document's bytes.
            var ch = new GoldBox.Core.Ecl.EclCharacter([.. m.Raw], 285);
            foreach (var r in m.Items ?? []) ch.Items.Add([.. r.Raw]);
            foreach (var r in m.Effects ?? []) ch.Effects.Add([.. r.Raw]);
            party.Members.Add(ch);
        }
        // An empty party has no current member.
        party.CurrentIndex = party.Members.Count > 0 ? 0 : -1;
        return party;
    }

    /// <summary>A live character as a saved record: its bytes, its item and
    /// effect subrecords, and the given file stem.</summary>
    public static SavedCharacter Character(GoldBox.Core.Ecl.EclCharacter c, string stem) => Member(stem, c.Record,
        c.Items.Count > 0 ? [.. c.Items] : null,
        c.Effects.Count > 0 ? [.. c.Effects] : null);

    /// <summary>A saved member rebuilt as a live character at the 285-byte
    /// roster size, subrecords in list order.</summary>
    public static GoldBox.Core.Ecl.EclCharacter Character(SavedCharacter m)
    {
        var ch = new GoldBox.Core.Ecl.EclCharacter([.. m.Raw], 285);
        foreach (var r in m.Items ?? []) ch.Items.Add([.. r.Raw]);
        foreach (var r in m.Effects ?? []) ch.Effects.Add([.. r.Raw]);
        return ch;
    }

    /// <summary>The document's save block, read back as a save game.</summary>
    public static GoldBox.Data.Por.PorSaveGame ToSaveGame(EngineSaveDocument save)
        => new(ToSavgam(save));

    public static EngineSaveDocument Read(string path) => ModuleJson.Read<EngineSaveDocument>(path);
    public static void Write(string path, EngineSaveDocument save) => ModuleJson.Write(path, save);

    /// <summary>An engine save is a JSON document; everything else is the
    /// original's container or file.</summary>
    public static bool IsEngineSave(string path) => path.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
}
