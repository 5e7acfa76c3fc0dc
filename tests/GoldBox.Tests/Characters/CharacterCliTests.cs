/*
 * Runs goldbox-chars commands through CharacterCli against a library built afresh for each test in
 * a temporary folder, which Dispose deletes. The constructor stores three characters decoded from
 * hand-built records in three formats. Run passes every command the library folder, captures both
 * writers and returns the exit code. Helpers build those records byte by byte and, for the
 * transfer and Hillsfar tests, a folder holding a small MZ START.EXE whose data segment carries
 * the race limits, experience thresholds and saves that CotabProgram reads. Tests then check exit
 * codes, printed text and the stored documents, read straight from the library.
 */
using System.Buffers.Binary;
using System.Text;
using GoldBox.Characters;
using GoldBox.Core.Ecl;
using GoldBox.Data.Por;

namespace GoldBox.Tests.Characters;

/// <summary>Every goldbox-chars command through <see cref="CharacterCli.Run"/>, on a library of
/// invented characters in a temporary folder: Alia (the game's DOS fighter), Brom (the second
/// game's fighter) and Cyra (the game's Amiga character).</summary>
public sealed class CharacterCliTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder under the temp path with this prefix, so tests share
    /// no library state; Dispose removes it recursively.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("goldbox-chars-").FullName;
    private readonly CharacterLibrary lib;
    private readonly CharacterDocument alia, brom;

    public CharacterCliTests()
    {
        lib = new CharacterLibrary(Dir("library"));
        // The fixed id lets tests reach Alia by the prefix "a1" and through lib.Get. Put with
        // "import" gives her one history entry, which is why the export test expects two
        // afterwards.
        alia = lib.Put(new PorCharacterCodec().Decode(new NativeCharacter(PorRecord("Alia"), [], []), "a1111111-0000-0000-0000-000000000000"), "import");
        var r = CotabCharacterCodec.Template();
        Name(r, "Brom");
        r[116] = 1; r[117] = 2; r[265 + 2] = 4;      // dwarf, fighter 4
        for (int i = 16; i < 28; i++) r[i] = 12;
        brom = lib.Put(new CotabCharacterCodec().Decode(new NativeCharacter(r, [], []), "b2222222-0000-0000-0000-000000000000"), "import");
        // Cyra is decoded from a blank record of the Amiga codec's size, so the name set through
        // the with expression is all that tells her apart in the list.
        var cyra = new PorAmigaCharacterCodec().Decode(new NativeCharacter(new byte[PorAmigaCharacterCodec.RecordSize], [], []), "c3333333-0000-0000-0000-000000000000");
        lib.Put(cyra with { Name = "Cyra" }, "import");
    }

    public void Dispose() => Directory.Delete(root, true);

    private string Dir(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;

    private (int Code, string Out, string Err) Run(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        // --library is put before every command, so each one works on this test's library;
        // SchemasNeedNoLibrary calls CharacterCli directly so that it runs without the option.
        var code = new CharacterCli(output, error).Run(["--library", lib.Folder, .. args]);
        return (code, output.ToString(), error.ToString());
    }

    private static void Name(byte[] r, string name)
    {
        // Names are length-prefixed: "Alia" puts 4 in byte 0 and her ASCII letters in bytes 1 to
        // 4, over whatever the template held there.
        r[0] = (byte)name.Length;
        Encoding.ASCII.GetBytes(name).CopyTo(r, 1);
    }

    /// <summary>The game's dwarf fighter 3: Str 18/05, 3000 XP, 20 HP, 50 gold.</summary>
    private static byte[] PorRecord(string name)
    {
        var r = PorCharacterCodec.Template();
        Name(r, name);
        r[0x2E] = 1; r[0x2F] = 2; r[0x96 + 2] = 3;
        new byte[] { 18, 10, 11, 12, 13, 9, 5 }.CopyTo(r, 0x10);
        // Four bytes, little-endian; show --json reads this back as Experience 3000, and the
        // Hillsfar tests overwrite it with 6500 or 2500.
        BinaryPrimitives.WriteUInt32LittleEndian(r.AsSpan(0xAC), 3000);
        // One chained assignment puts 20, the summary's 20 HP, into both offsets.
        r[0x32] = r[0x11B] = 20;
        BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(0x88 + 6), 50);
        return r;
    }

    /// <summary>An invented folder of the second game: an MZ START.EXE whose data segment holds the race
    /// limits (abilities 3..18, exceptional strength up to 100, for every race; race 7's row is
    /// the mark CotabProgram looks for), experience thresholds of 1000 per level and a fighter's
    /// saves at level 3.</summary>
    private string CurseFolder()
    {
        // 0x4800 zero bytes, large enough for every table offset written below; everything the
        // loops do not write stays zero.
        var ds = new byte[0x4800];
        // All eight races get the same 16-byte row at RaceLimits + 16 * race, so race 7's row, the
        // one CotabProgram looks for, sits at RaceLimits + 112.
        for (int race = 0; race < 8; race++)
            new byte[] { 3, 3, 18, 18, 100, 100, 3, 18, 3, 18, 3, 18, 3, 18, 3, 18 }.CopyTo(ds, CotabProgram.RaceLimits + 16 * race);
        // For eight slots spaced 99 bytes apart, level l's threshold 1000 * l goes in as a 32-bit
        // value at l * 4 within the slot, for levels 2 to 12. Level 6 needs 6000 and level 7 needs
        // 7000, so 6500 XP reaches fighter 6 in the Hillsfar test.
        for (int slot = 0; slot < 8; slot++)
            for (int l = 2; l <= 12; l++)
                BinaryPrimitives.WriteInt32LittleEndian(ds.AsSpan(CotabProgram.Experience + slot * 99 + l * 4), 1000 * l);
        // The five values land at Saves + 145, and the transfer test expects exactly them as the
        // moved character's saves.
        new byte[] { 13, 14, 15, 16, 17 }.CopyTo(ds, CotabProgram.Saves + 65 * 2 + 5 * 3);   // fighter 3's saves
        var dir = Dir("curse");
        File.WriteAllBytes(Path.Combine(dir, "START.EXE"), Exe(ds));
        return dir;
    }

    /// <summary>A small MZ program: code that loads DS from its data segment, then the data.</summary>
    private static byte[] Exe(byte[] ds)
    {
        // mov ax, seg data; mov ds, ax; padded to a paragraph. The data segment is paragraph 1
        // of the image, fixed up by the one relocation at offset 1.
        byte[] code = [0xB8, 0x01, 0x00, 0x8E, 0xD8, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90, 0x90];
        // The code is exactly 16 bytes, one paragraph, which puts the data segment at paragraph 1
        // of the image, where the relocated mov points.
        var image = code.Concat(ds).ToArray();
        var header = new byte[32];
        // Total file length, for example 32 + 16 + 0x4800 = 18480 bytes; the next two fields store
        // it as 48 bytes in the last page and 37 pages of 512.
        int size = header.Length + image.Length;
        // The MZ signature, written little-endian so that the file starts with 'M' then 'Z'.
        BinaryPrimitives.WriteUInt16LittleEndian(header, 0x5A4D);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), (ushort)(size % 512));
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(4), (ushort)((size + 511) / 512));
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), 1);      // relocations
        // Two paragraphs are the 32-byte header, so the load image begins right after it.
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(8), 2);      // header paragraphs
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(0x18), 28);  // relocation table
        // The one relocation entry, at header offset 28, is offset 1, segment 0. That is the
        // immediate of mov ax, to which the loader adds the load segment; the segment word at 30
        // stays zero.
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(28), 1);     // offset 1, segment 0
        return header.Concat(image).ToArray();
    }

    [Fact]
    public void ListShowsEveryCharacter()
    {
        var (code, output, _) = Run("list");
        Assert.Equal(0, code);
        // Characters 10 to 13 of each non-empty line hold the four-letter names, and the test
        // expects them in this order.
        Assert.Equal(["Alia", "Brom", "Cyra"], output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l[10..14]));
    }

    [Fact]
    public void ShowPrintsTheSheetOrTheDocument()
    {
        // Plain show prints the sheet, which writes Alia's strength as 18/05.
        Assert.Contains("Str 18/05", Run("show", "Alia").Out);
        // "a1" is a prefix of Alia's id, so show finds her by id as well as by name; --json prints
        // a document that FromJson reads back.
        var (code, json, _) = Run("show", "a1", "--json");
        Assert.Equal(0, code);
        Assert.Equal(3000, CharacterLibrary.FromJson(json).Experience);
    }

    [Fact]
    public void ImportTakesAJsonCharacterAndARecordAndSkipsKnownOnes()
    {
        var dir = Dir("in");
        var json = Path.Combine(dir, "dain.json");
        // A copy of Alia with a new id, a new name and no native record, written as a JSON
        // character file.
        CharacterLibrary.Write(json, alia with { Id = Guid.NewGuid().ToString(), Name = "Dain", Native = null! });
        var sav = Path.Combine(dir, "CHRDATA1.SAV");
        // A raw record under a .SAV name, which import stores in the por-dos format, as the next
        // assertion checks.
        File.WriteAllBytes(sav, PorRecord("Eda"));
        var (code, output, _) = Run("import", json, sav);
        Assert.Equal(0, code);
        Assert.Single(lib.Find("Dain"));
        Assert.Equal("por-dos", Assert.Single(lib.Find("Eda")).Native.Format);
        // Importing the same record a second time is reported rather than stored again.
        Assert.Contains("already in the library", Run("import", sav).Out);
    }

    [Theory]
    [InlineData("Alia", "ALIA.SAV")]
    [InlineData("Alia", "ALIA.CHA", "--roster")]
    [InlineData("Brom", "BROM.GUY", "--roster")]
    [InlineData("Cyra", "CYRA.sav")]
    public void ExportWritesTheGamesFiles(string key, string file, params string[] more)
    {
        var dir = Path.Combine(root, "out");
        // Extra options such as --roster come after the key and the output folder.
        var (code, _, error) = Run(["export", key, dir, .. more]);
        Assert.True(code == 0, error);
        Assert.NotNull(PorCharacterFiles.Find(dir, file));
        // CHARLIST.TXT is expected only when Alia is exported with --roster; Brom's roster export
        // and the plain exports write none.
        Assert.Equal(more.Length == 1 && key == "Alia", PorCharacterFiles.Find(dir, "CHARLIST.TXT") != null);
        // The import entry plus this export make two history entries.
        Assert.Equal(2, lib.Find(key)[0].History.Count);
    }

    [Fact]
    public void ExportRefusesAnotherGamesFormat()
    {
        // Brom is stored as cotab-dos, so exporting him as por-dos is refused with exit 1 and
        // advice to transfer first.
        var (code, _, error) = Run("export", "Brom", Path.Combine(root, "out"), "--format", "por-dos");
        Assert.Equal(1, code);
        Assert.Contains("transfer it to por-dos first", error);
    }

    [Fact]
    public void ToRosterAddsTheCharacterToThePartyMenu()
    {
        var dir = Dir("roster");
        var (code, _, error) = Run("to-roster", "Alia", dir);
        Assert.True(code == 0, error);
        Assert.Contains("Alia", File.ReadAllText(Path.Combine(dir, "charlist.txt")));
        // to-roster records the roster as the target of its newest history entry.
        Assert.Equal("por-party-roster", lib.Get(alia.Id)!.History[^1].Target);

        // A character written as JSON, dying: placed on a fight map (footprint 1), out of play,
        // striking bare-handed as a new character does, and with its base AC as its current one.
        var json = Path.Combine(dir, "dain.json");
        // With Native null, to-roster has to build Dain's record from the document's fields alone;
        // the assertions below check the fields it derives from status, from defaults and from
        // ArmorClassBase.
        CharacterLibrary.Write(json, alia with { Id = Guid.NewGuid().ToString(), Name = "Dain", Status = "dying", ArmorClassBase = 5, Native = null! });
        Run("import", json);
        Assert.Equal(0, Run("to-roster", "Dain", dir).Code);
        var dain = new PorRoster(dir).Load("Dain")!;
        Assert.Equal((1, 0), (dain[CreatureField.Size], dain[CreatureField.InPlay]));
        Assert.Equal((2, 1, 2), (dain[CreatureField.BaseAttacks], dain[CreatureField.BaseDice], dain[CreatureField.BaseSides]));
        // With ArmorClassBase 5 the stored Ac is 60 - 5 = 55.
        Assert.Equal(60 - 5, dain[CreatureField.Ac]);
    }

    [Fact]
    public void CheckReadsTheModulesProgram()
    {
        var module = Dir("module");
        File.WriteAllText(Path.Combine(module, "module.json"), """{ "formatVersion": "0.1", "id": "test", "vm": "ecl-por-1.3" }""");
        Directory.CreateDirectory(Path.Combine(module, "rules"));
        // 0x4400 zero bytes, base64-encoded, form the module's data segment, and the offsets below
        // point into it.
        var ds = Convert.ToBase64String(new byte[0x4400]);
        File.WriteAllText(Path.Combine(module, "rules", "program.json"), $$"""
            { "dataSegment": "{{ds}}", "offsets": { "levelStats": { "thac0": 15484, "clericSlots": 0,
              "spellTable": 12794, "mageSlots": 0, "saves": 0, "thiefBase": 0, "thiefRace": 0, "thiefDex": 0 } } }
            """);
        // All-zero tables offer a dwarf no class, so the check fails with exit 3.
        var (code, output, error) = Run("check", "Alia", "--module", module);
        // Exit 3 means the check ran and found a fault in the character; output and error are
        // shown if the assertion fails.
        Assert.True(code == 3, output + error);
        Assert.Contains("is not offered to a dwarf", output);
        // --module with no folder after it is a usage error, exit 2.
        Assert.Equal(2, Run("check", "Alia", "--module").Code);
    }

    [Fact]
    public void TransferPreviewsThenStores()
    {
        var curse = CurseFolder();
        // Without --apply the transfer only previews, which the asserts below confirm because Alia
        // is still por-dos.
        var (code, output, error) = Run("transfer", "Alia", "--to", "cotab-dos", "--game", curse);
        Assert.True(code == 0, error);
        Assert.Contains("preview only", output);
        Assert.Equal("por-dos", lib.Get(alia.Id)!.Native.Format);
        Assert.Equal(0, Run("transfer", "Alia", "--to", "cotab-dos", "--game", curse, "--apply").Code);
        var moved = lib.Get(alia.Id)!;
        Assert.Equal("cotab-dos", moved.Native.Format);
        // These saves come from the fighter 3 row that CurseFolder wrote.
        Assert.Equal([13, 14, 15, 16, 17], moved.Saves);
    }

    [Fact]
    public void HillsfarMergesIntoTheCurseCharacterBesideItAndTrains()
    {
        var curse = CurseFolder();
        var dir = Dir("hillsfar");
        // Brom's stored cotab record is placed beside the Hillsfar file under his name, as
        // BROM.GUY.
        File.WriteAllBytes(Path.Combine(dir, "BROM.GUY"), brom.Native.Record);
        var hil = PorRecord("Brom");
        // 6500 XP passes the 6000 threshold for level 6 but not the 7000 for level 7.
        BinaryPrimitives.WriteUInt32LittleEndian(hil.AsSpan(0xAC), 6500);
        File.WriteAllBytes(Path.Combine(dir, "BROM.HIL"), hil);
        // Only the .HIL file is listed, paired with the name read from its record.
        Assert.Equal([(Path.Combine(dir, "BROM.HIL"), "Brom")], CotabHillsfarImport.FolderFiles(dir));

        var (code, output, error) = Run("hillsfar", Path.Combine(dir, "BROM.HIL"), "--game", curse);
        Assert.True(code == 0, error);
        Assert.Contains("merged into the Curse character Brom and trained", output);
        Assert.Contains("trained: fighter 4 → 6", output);
        Assert.Contains("preview only", output);
        // --into Brom with --apply stores the merge in Brom's library entry, which lib.Get then
        // reads.
        Run("hillsfar", Path.Combine(dir, "BROM.HIL"), "--game", curse, "--into", "Brom", "--apply");
        var stored = lib.Get(brom.Id)!;
        Assert.Equal((6500, 6, 20), (stored.Experience, stored.Classes[0].Level, stored.HitPoints.Max));
    }

    /// <summary>
    /// The three cases are these. With no ODO.CHA a new character is made. An ODO.CHA whose record
    /// names Odo is taken as the Por character. An ODO.CHA whose record names Odolf is not taken,
    /// so again a new one is made.
    /// </summary>
    [Theory]
    [InlineData(null, CotabHillsfarImport.ImportPath.New)]
    [InlineData("Odo", CotabHillsfarImport.ImportPath.Por)]
    [InlineData("Odolf", CotabHillsfarImport.ImportPath.New)]       // ODO.CHA under another name
    public void HillsfarTakesThePorCharacterOfItsNameOrMakesANewOne(string? beside, CotabHillsfarImport.ImportPath path)
    {
        var dir = Dir("hillsfar");
        var hil = PorRecord("Odo");
        BinaryPrimitives.WriteUInt32LittleEndian(hil.AsSpan(0xAC), 2500);
        File.WriteAllBytes(Path.Combine(dir, "ODO.HIL"), hil);
        if (beside != null) File.WriteAllBytes(Path.Combine(dir, "ODO.CHA"), PorRecord(beside));
        // The program read from CurseFolder's START.EXE supplies the rules tables for the import.
        var r = CotabHillsfarImport.FromFolder(Path.Combine(dir, "ODO.HIL"), new CotabProgram(File.ReadAllBytes(Path.Combine(CurseFolder(), "START.EXE"))));
        Assert.Equal(path, r.Path);
        var odo = new CotabCharacterCodec().Decode(r.Character);
        Assert.Equal(("Odo", 2500L), (odo.Name, odo.Experience));
        Assert.Equal(3, odo.Classes.Single(c => c.Class == "fighter").Level);
    }

    [Fact]
    public void EditPreviewsThenStoresAndMarksEdited()
    {
        // Without --apply, edit only reports its two changes and leaves Str at 18.
        var (code, output, _) = Run("edit", "Alia", "str=17", "xp=4000");
        Assert.Equal(0, code);
        Assert.Contains("preview only: 2 changes", output);
        Assert.Equal(18, lib.Get(alia.Id)!.Abilities.Str);
        Run("edit", "Alia", "str=17", "xp=4000", "--apply");
        var edited = lib.Get(alia.Id)!;
        // The stored copy has both new values and also carries the Edited flag.
        Assert.Equal((17, 4000L, true), (edited.Abilities.Str, edited.Experience, edited.Edited));
    }

    [Fact]
    public void HistoryListsEntriesAndVersions()
    {
        // The applied edit backs up the imported version, which gives the one earlier version that
        // history reports.
        Run("edit", "Alia", "age=30", "--apply");
        var output = Run("history", "Alia").Out;
        Assert.Contains(" import ", output);
        Assert.Contains(" edit por-dos age", output);
        Assert.Contains("1 earlier versions kept", output);
    }

    [Fact]
    public void DeleteMovesTheCharacterToTheBackups()
    {
        Assert.Equal(0, Run("delete", "Brom").Code);
        Assert.Null(lib.Get(brom.Id));
        // Delete keeps the removed document as a single backup version.
        Assert.Single(lib.Versions(brom.Id));
    }

    [Fact]
    public void UndoBringsBackADeletedCharacterByItsIdPrefix()
    {
        lib.Delete(brom.Id);
        // "b2222" is a prefix of Brom's id, and undo finds the deleted character through its
        // backup.
        var (code, output, _) = Run("undo", "b2222");
        Assert.Equal(0, code);
        Assert.Contains("restored b2222222  Brom", output);
        // A key that matches no character exits 1.
        Assert.Equal(1, Run("undo", "nobody").Code);
    }

    [Fact]
    public void UndoRestoresTheNewestBackupOfOneMillisecond()
    {
        // A second library on the same folder with a fixed clock, so both Puts back up versions
        // under the same timestamp.
        var sameTime = new CharacterLibrary(lib.Folder) { Now = () => new DateTime(2026, 1, 1) };
        sameTime.Put(alia with { Experience = 4000 }, "edit");
        sameTime.Put(alia with { Experience = 5000 }, "edit");
        // Undo returns 4000, the version the second Put replaced, and not the original 3000.
        Assert.Equal(4000, sameTime.Undo(alia.Id)!.Experience);
    }

    [Fact]
    public void PartySaveAndPartyImport()
    {
        var (code, output, _) = Run("party-save", "Two Friends", "Alia", "Brom");
        Assert.Equal(0, code);
        // The space in the party name becomes an underscore in the file name.
        var file = Path.Combine(lib.Folder, "parties", "Two_Friends.json");
        Assert.Equal(["Alia", "Brom"], CharacterLibrary.ReadParty(file).Members.Select(m => m.Name));

        var other = new CharacterLibrary(Dir("other"));
        // The party file comes from another library, so Finn is new here; his history note names
        // the party and its file.
        var party = other.SaveParty("New", [alia with { Id = Guid.NewGuid().ToString(), Name = "Finn" }]);
        Assert.Equal(0, Run("party-import", party).Code);
        Assert.Equal("party New from New.json", Assert.Single(lib.Find("Finn")).History[^1].Note);
    }

    [Fact]
    public void SchemasNeedNoLibrary()
    {
        var dir = Path.Combine(root, "schemas");
        var output = new StringWriter();
        // CharacterCli runs without --library here, and schemas writes both files into the given
        // folder.
        Assert.Equal(0, new CharacterCli(output, new StringWriter()).Run(["schemas", dir]));
        Assert.True(File.Exists(Path.Combine(dir, "character.schema.json")));
        Assert.True(File.Exists(Path.Combine(dir, "party.schema.json")));
    }

    /// <summary>
    /// The cases are no arguments, an extra argument to list, an unknown command, transfer without
    /// --to, and hillsfar with a second positional argument. Each exits 2 with the usage text on
    /// the error writer.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("list", "extra")]
    [InlineData("frobnicate")]
    [InlineData("transfer", "Alia", "cotab-dos", "x")]
    [InlineData("hillsfar", "A.HIL", "B")]
    public void UsageErrorsExitTwo(params string[] args)
    {
        var (code, _, error) = Run(args);
        Assert.Equal(2, code);
        Assert.StartsWith("usage: goldbox-chars", error);
    }
}
