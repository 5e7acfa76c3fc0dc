using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Data.Cotab;

namespace GoldBox.Characters;

/// <summary>
/// The rules Curse of the Azure Bonds' character screens enforce, read from the
/// installed program's own tables.
/// </summary>
public sealed class CotabRulesCheck(CotabProgram program) : IRulesCheck
{
    public string Rules => "cotab";

    public List<RuleIssue> Check(CharacterDocument c)
    {
        var issues = new List<RuleIssue>();
        void Error(string f, string m) => issues.Add(new RuleIssue("error", f, m));
        void Warn(string f, string m) => issues.Add(new RuleIssue("warning", f, m));

        var race = CharacterTerms.Code(PorCharacterCodec.Races, c.Race);
        var gender = CharacterTerms.Code(CharacterTerms.Genders, c.Gender);
        // Races outside 1..7 stop the check, because the race indexes the tables below. A bad
        // gender only skips the ability checks.
        if (race is < 1 or > 7) { Error("race", $"{c.Race} is not a Curse race"); return issues; }
        if (gender is not (0 or 1)) Error("gender", $"{c.Gender} is not a Curse gender");

        byte cls;
        try { cls = PorCharacterCodec.ClassCode([.. c.Classes.Select(x => x.Class)]); }
        catch (FormatException ex) { Error("classes", ex.Message); return issues; }
        // Stops here because the class code indexes the class-offer, alignment and minimum tables
        // below.
        if (cls == 0x11) { Error("classes", "no player class"); return issues; }

        // Here each race owns fourteen bytes: a count, then up to 13 class codes, so race 1 reads
        // from 0x4008.
        if (!List(CotabProgram.ClassesByRace + 14 * race, 14).Contains(cls))
            Error("classes",
                $"{string.Join("/", c.Classes.Select(x => x.Class))} is not offered to a {c.Race}");

        var ali = CharacterTerms.Code(CharacterTerms.Alignments, c.Alignment);
        // Each class owns ten bytes: a count, then up to nine alignment codes.
        if (!List(CotabProgram.AlignmentsByClass + 10 * cls, 10).Contains(ali))
            Error("alignment",
                $"{c.Alignment} is not offered to a {string.Join("/", c.Classes.Select(x => x.Class))}");

        if (gender is 0 or 1)
        {
            int lim = CotabProgram.RaceLimits + race * 16;       // the race's ability bounds, sixteen bytes a race
            byte B(int f) => program.At(lim + f);
            var a = c.Abilities;
            // The class minimums (six bytes a class: Str Int Wis Dex Con Cha)
            // raise the lower bound.
            byte Min(int stat) => program.At(CotabProgram.ClassMinimums + cls * 6 + stat);
            void Range(string name, int v, int lo, int hi, int stat)
            {
                lo = Math.Max(lo, Min(stat));   // the per-class minimum raises the lower bound
                if (v < lo || v > hi) Error($"abilities.{name}", $"{v} is outside {lo}..{hi}");
            }
            // Str minimum and maximum by gender at bytes 0..3, the exceptional cap at 4/5, then
            // minimum and maximum pairs for the other five abilities.
            Range("str", a.Str, B(gender), B(2 + gender), 0);
            Range("int", a.Int, B(6), B(7), 1);
            Range("wis", a.Wis, B(8), B(9), 2);
            Range("dex", a.Dex, B(10), B(11), 3);
            Range("con", a.Con, B(12), B(13), 4);
            Range("cha", a.Cha, B(14), B(15), 5);
            // Exceptional strength needs Str 18 and a fighter, paladin or ranger level.
            var warrior = c.Classes.Any(x => x.Class is "fighter" or "paladin" or "ranger"
                                          && x.Level > 0);
            // Going above the race cap is only a warning here. Str below 18, or no warrior level,
            // is still an error.
            if (a.StrExc != 0)
            {
                if (a.Str != 18 || !warrior)
                    Error("abilities.strExc", "exceptional strength needs Str 18 and a fighter level");
                else if (a.StrExc > B(4 + gender))
                    Warn("abilities.strExc",
                        $"{a.StrExc} is above the race's {B(4 + gender)}: Curse's creation caps it there " +
                        $"(the manager's transfer does too)");
            }
        }

        foreach (var l in c.Classes)
        {
            var slot = PorCharacterCodec.LevelSlots.ToList().IndexOf(l.Class);
            if (l.Level < 1) { Error($"classes.{l.Class}", $"level {l.Level}"); continue; }
            var max = MaxLevel(slot);
            if (l.Level > max)
                Error($"classes.{l.Class}", $"level {l.Level} is above Curse's {max}");
            // The racial limit only warns, and it is judged on the stored Str and Int.
            if (RaceLimit(race, slot, c.Abilities.Str, c.Abilities.Int) is { } lim && l.Level > lim)
                Warn($"classes.{l.Class}",
                    $"level {l.Level} is above the {c.Race} limit {lim} (training does not stop an import)");
        }

        if (c.HitPoints.Current > c.HitPoints.Max)
            Error("hitPoints.current", $"{c.HitPoints.Current} is above the maximum {c.HitPoints.Max}");

        // Only the id range is checked; the spell table name is not.
        if (c.Spells is { } s)
            foreach (var id in s.Known.Concat(s.Memorized).Concat(s.Pending))
                if (id is < 1 or > 100)
                    Error("spells", $"spell id {id} is not a Curse spell");

        foreach (var it in c.Items)
            if (it.Table != "cotab") Error("items", $"an item of {it.Table}'s table");

        if (c.Edited) Warn("edited", "changed by the editor outside the rules");

        // Adds warnings only, and nothing at all when the record cannot be encoded.
        LoadRecalculation(c, Warn);
        return issues;
    }

    /// <summary>Warns about what Curse's load recalculation would change: items
    /// readied that the character cannot use, and derived fields.</summary>
    private void LoadRecalculation(CharacterDocument c, Action<string, string> warn)
    {
        // Needs a Curse native record and the program's base items. An encoding failure skips the
        // check without a warning.
        if (c.Native?.Format != "cotab-dos" || program.BaseItems is null)
            return;
        NativeCharacter n;
        try { n = new CotabCharacterCodec().Encode(c); }
        catch (FormatException) { return; }
        // Runs two recalculations, one as the game does it and one with LoadFixes.Fixed. A derived
        // field is reported only when neither reproduces the stored bytes.
        var faithful = CotabPorImport.RecalcLoad(n, program, CotabPorImport.LoadFixes.Faithful);
        var @managed = CotabPorImport.RecalcLoad(n, program, CotabPorImport.LoadFixes.Fixed);
        bool E(NativeCharacter x, int at, int len) =>
            n.Record.AsSpan(at, len).SequenceEqual(x.Record.AsSpan(at, len));
        // An item readied that the character cannot use is unreadied on load.
        for (var i = 0; i < n.Items.Count; i++)
            if (n.Items[i][0x34] != 0 && faithful.Items[i][0x34] == 0)
                warn($"items.{i}", $"item type {n.Items[i][0x2E]} is readied but " +
                    "not usable by this character: Curse unreadies it on load");
        var changed = Derived.Where(d => !(E(faithful, d.At, d.Length)
                                           || E(@managed, d.At, d.Length))).Select(d => d.Name).ToList();
        // The thief skills pass if any of three loads reproduces them.
        var touched = CotabPorImport.RecalcLoad(n, program,
            CotabPorImport.LoadFixes.Fixed with { ThiefResidue = 7 });
        if (!(E(faithful, 0xEA, 8) || E(@managed, 0xEA, 8) || E(touched, 0xEA, 8)))
            changed.Add("thief skills");
        if (changed.Count > 0)
            warn("derived", string.Join(", ", changed) +
                " differ from Curse's load recalculation (the game rebuilds them on load)");
    }

    /// <summary>
    /// A class's level ceiling in this program: the last of levels 2 to 12 whose
    /// experience threshold in the class's record is not negative.
    /// </summary>
    public int MaxLevel(int slot)
    {
        var max = 1;
        for (var l = 2; l <= 12; l++)
        {
            // Each class record is 99 bytes from 0x4293, with the level-l threshold as a
            // little-endian 32-bit value at l*4. Slot 2 at level 5 reads from 0x436D, and a set
            // top bit makes the value negative.
            var at = CotabProgram.Experience + slot * 99 + l * 4;
            if ((program.At(at) | program.At(at + 1) << 8 | program.At(at + 2) << 16
                 | program.At(at + 3) << 24) >= 0)
                max = l;
        }
        return max;
    }

    /// <summary>
    /// One class's level ceiling for a race, a level or two lower when the prime
    /// ability is below 18.
    /// </summary>
    /// <returns>The selected class's level ceiling for a race, or null when none is
    /// modelled for the race.</returns>
    public static int? RaceLimit(int race, int slot, int str, int intel)
    {
        // At 18 or more the full ceiling, at 17 one less, below 17 two less: ByStr(9) with Str 16
        // gives 7.
        int ByStr(int top) => str < 18 ? str == 17 ? top - 1 : top - 2 : top;
        int ByInt(int top) => intel < 18 ? intel == 17 ? top - 1 : top - 2 : top;
        // Keyed by race code and class slot; a pair not listed has no modelled limit. Race 3 slot
        // 2 and race 4 slot 0 do not follow the 17/18 steps.
        return (race, slot) switch
        {
            (1, 2) => ByStr(9),
            (2, 2) => ByStr(7),
            (2, 5) => ByInt(11),
            (3, 2) => str >= 18 ? 6 : 5,
            (4, 0) => 5,
            (4, 2) or (4, 4) => ByStr(8),
            (4, 5) => ByInt(8),
            (5, 2) => ByStr(6),
            _ => null,
        };
    }

    /// <summary>The derived fields Curse's load recalculation rewrites, as offset
    /// and length in the record.</summary>
    private static readonly (string Name, int At, int Length)[] Derived =
    [
        ("THAC0 base", 0x73, 1),
        ("sweep level", 0xDD, 1),
        ("saves", 0xDF, 5),
        ("usability", 0x12B, 1),
        ("spell slots", 0x12D, 15),
        ("attacks", 0x11C, 1),
        ("item count", 0x14C, 1),
        ("hands", 0x185, 1),
        ("save bonus", 0x186, 1),
        ("weight", 0x187, 2),
        ("THAC0", 0x199, 1),
        ("AC", 0x19A, 2),
        ("attack dice", 0x19E, 6),
        ("movement", 0x1A5, 1),
    ];

    private List<int> List(int at, int max)
    {
        // A count byte capped at max-1, then that many codes.
        var n = Math.Min(program.At(at), (byte)(max - 1));
        return Enumerable.Range(1, n).Select(k => (int)program.At(at + k)).ToList();
    }
}
