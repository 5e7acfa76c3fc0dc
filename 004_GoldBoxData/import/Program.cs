/*
 * Takes the flags out of the argument list first, so the game folder and output folder are read
 * from its end, and a third argument in front names the game. Without a named game, the folder's
 * detection picks one; its reason is printed, and that game's importer writes the module. After
 * the import, the counts and notes are printed. With --check, the written module is reopened and
 * compared with the game folder, and with the Amiga art when it was given.
 */
using GoldBox.Data.Dax;
using GoldBox.Data.Games;
using GoldBox.Data.Module;
using GoldBox.Data.Module.Cotab;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Por;

// goldbox-import: a game folder made a module, the tool the game detector names to the user of
// another game's folder. Exit 0 imported (and checked), 1 refused or failed, 2 usage, 3 the
// round-trip check found mismatches.
const string usage =
    "usage: goldbox-import [GAME] GAMEDIR OUTDIR [--amiga DIR] [--check]\n" +
    "  GAME (por, cotab) is detected from GAMEDIR when left out; OUTDIR must be new or empty;\n" +
    "  --amiga adds the Amiga art (por); --check compares the module with the folder's bytes\n" +
    "       goldbox-import schemas DIR    the JSON Schemas of the module documents";

var argv = args.ToList();
// List.Remove reports whether the flag was there and takes out only its first occurrence, so a
// repeated --check is left for the "--" test below to refuse.
var check = argv.Remove("--check");
string? amiga = null;
if (argv.IndexOf("--amiga") is var a and >= 0)
{
    // --amiga as the last argument has no folder after it.
    if (a + 1 >= argv.Count) return Usage();
    amiga = argv[a + 1];
    argv.RemoveRange(a, 2);
}
// This is matched after the flags are taken out, so "schemas DIR --check" also just writes the
// schemas.
if (argv is ["schemas", var schemas])
{
    ModuleSchemas.WriteAll(schemas);
    Console.WriteLine($"schemas written to {schemas}");
    return 0;
}
// Any flag still left here is an unknown one or a repeated --amiga, and makes a usage error.
if (argv.Count is < 2 or > 3 || argv.Any(x => x.StartsWith("--", StringComparison.Ordinal))) return Usage();
// For example, "por GAMEDIR OUT" gives gameDir GAMEDIR and outDir OUT, and "por" is looked up as
// the named game.
var (gameDir, outDir) = (argv[^2], argv[^1]);
var named = argv.Count == 3 ? GameProfiles.ById(argv[0]) : null;
if (argv.Count == 3 && named == null) return Usage("unknown game " + argv[0]);
try
{
    // A named game must be the folder's; otherwise the folder names its own.
    var detection = named != null ? GameDetector.Require(gameDir, named) : GameDetector.Detect(gameDir);
    var game = detection.Game ?? throw new WrongGameFolderException(detection.Reason, detection);
    Console.WriteLine(detection.Reason);
    if (!game.Importable) throw new WrongGameFolderException($"{gameDir} is {game.Title}: not importable yet", detection);
    // This runs after detection, so a folder that is not any importable game fails with exit 1
    // before --amiga is judged.
    if (amiga != null && game != GameProfiles.Por) return Usage("--amiga is for " + GameProfiles.Por.Title);

    var report = game == GameProfiles.Cotab ? CotabImporter.Import(gameDir, outDir) : PorImporter.Import(gameDir, outDir, amiga);
    Console.WriteLine($"{outDir}: {report.Scripts} scripts, {report.Maps} maps, {report.Areas} areas, {report.Monsters} monsters, " +
        $"{report.ItemLists + report.EffectLists + report.TreasureLists} record lists, {report.ItemTypes} item types, " +
        $"{report.Pictures} pictures, {report.ArtData} art data, {report.Texts} texts, {report.RulesTables} rules tables, " +
        $"{report.EngineSaves} saves" + (report.Amiga is { } am ? $", {am.Pictures} Amiga pictures" : ""));
    foreach (var note in report.Notes) Console.WriteLine("note: " + note);
    if (!check) return 0;

    // The original folder is read through the detected game's own directory type.
    DaxGameDirectory original = game == GameProfiles.Cotab ? new CotabGameDirectory(gameDir) : new PorGameDirectory(gameDir);
    var module = PorModule.OpenContent(outDir);
    var roundTrip = PorRoundTrip.Check(original, module);
    if (amiga != null) roundTrip.Add(PorAmigaArt.Check(amiga, module));
    Console.WriteLine("checked: " + string.Join(", ", roundTrip.Checked.Select(kv => $"{kv.Key} {kv.Value}")));
    foreach (var m in roundTrip.Mismatches) Console.WriteLine("differs: " + m);
    return roundTrip.Mismatches.Count == 0 ? 0 : 3;
}
catch (Exception e) when (e is IOException or FormatException or DaxFormatException or UnauthorizedAccessException or InvalidOperationException)
{
    // WrongGameFolderException (an IOException) carries the detector's words.
    Console.Error.WriteLine(e.Message);
    return 1;
}

static int Usage(string? why = null)
{
    if (why != null) Console.Error.WriteLine(why);
    Console.Error.WriteLine(usage);
    return 2;
}
