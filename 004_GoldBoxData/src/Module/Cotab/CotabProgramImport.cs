using GoldBox.Data.Cotab;
using GoldBox.Data.Games;
using GoldBox.Data.Por;
using GoldBox.Data.Module.Por;

namespace GoldBox.Data.Module.Cotab;

/// <summary>
/// The DOS program's own text and rules for Curse v1.3: the overlay's strings as <c>text/en.json</c>,
/// Curse's own spell names and page prompt, and the decoded rules tables as the <c>rules/</c> files
/// PoR's are; what is not located is said in the report's notes, not written as an empty file.
/// </summary>
public static class CotabProgramImport
{
    /// <summary>START.EXE (and the overlay, read from it): text/en.json and the rules tables; counts into the report, the source read recorded for its inputs list.</summary>
    internal static void Run(CotabGameDirectory game, DaxImport im)
    {
        var report = im.Report;
        var program = CotabProgram.Open(game);
        // Without the program, nothing is written and only the note is added.
        if (program == null) { report.Notes.Add("no START.EXE: text/en.json and rules/ not written"); return; }
        // GAME.OVR is listed as an input only when an overlay was actually loaded.
        im.Read.Add("START.EXE"); if (program.Program.Overlay != null) im.Read.Add("GAME.OVR");
        var strings = program.Texts();
        // text/en.json is written even with no strings, sorted by key ordinally for stable output.
        ModuleJson.Write(im.Out("text/en.json"), new TextDocument
        {
            Strings = new(strings.OrderBy(kv => kv.Key, StringComparer.Ordinal)),
            SpellNames = program.SpellNames(), PagePrompt = program.PagePrompt(),
        });
        report.Texts = strings.Count;
        if (strings.Count == 0) report.Notes.Add("GAME.OVR is not the v1.3 overlay: no program texts");
        else report.Notes.Add($"text/en.json: {CotabTextCatalog.Overlay.Count} of PoR's {PorTextCatalog.Overlay.Count + PorTextCatalog.Image.Count} " +
            $"text keys (PoR-only, other wording or not found: re/cotab-program-tables.md §1)");
        PorRulesSet tables = Decode(program);
        byte[] dataSegment = program.Program.Ds.ToArray();
        foreach (var (file, document) in tables.Present())
        {
            ModuleJson.Write<object>(im.Out(file), document);
            // This is a round trip: every byte the encoder produces must lie inside the data
            // segment and equal the program's byte there. A file that fails is still written, and
            // gets a note.
            if (PorRulesTables.Encode(document).Any(kv => kv.Key >= dataSegment.Length || dataSegment[kv.Key] != kv.Value))
                report.Notes.Add($"{file}: does not rebuild the program's bytes");
        }
        report.RulesTables = tables.Present().Count();
        // Required files that Decode left null are listed here.
        var notFound = PorRulesProfiles.Cotab13.RequiredFiles.Except(tables.Present().Select(p => p.File)).ToList();
        if (notFound.Count > 0) report.Notes.Add("rules tables not found in the program: " + string.Join(", ", notFound));
        // This note is added on every run.
        report.Notes.Add("rules/ not located yet (re/cotab-program-tables.md §4): the spell-slot tables (levelStats.json has none), temple, effect name lists, NPC portraits, combat map; no rules/program.json");
    }

    /// <summary>Every rules table Curse's v1.3 program holds at a known offset: spells, experience, the level/turn-undead/random-item tables, the AI steps; none where the offset is not known.</summary>
    public static PorRulesSet Decode(CotabProgram program)
    {
        byte[] ds = program.Program.Ds.ToArray();
        CotabProgramOffsets o = program.Offsets;
        return new()
        {
            Spells = o.Spells is int spells ? PorRulesTables.DecodeSpells(ds, spells, "cotab-1.3") : null,
            Experience = o.Experience is int xp && o.ExperienceStride == PorRulesProfiles.Cotab13.ExperienceStride ? PorRulesTables.DecodeExperience(ds, xp, "cotab-1.3") : null,
            LevelStats = o.LevelTables is { } t ? PorRulesTables.DecodeLevelStats(ds, t.Thac0, null, null, t.Saves, t.ThiefBase, t.ThiefRace, t.ThiefDex, "cotab-1.3") : null,
            TurnUndead = o.TurnUndead is int undead ? PorRulesTables.DecodeTurnUndead(ds, undead, "cotab-1.3") : null,
            AiSteps = o.AiSteps is int ai ? PorRulesTables.DecodeAiSteps(ds, ai, "cotab-1.3") : null,
            RandomItems = o.RandomItems is int loot ? PorRulesTables.DecodeRandomItems(ds, loot, "cotab-1.3") : null,
        };
    }
}
