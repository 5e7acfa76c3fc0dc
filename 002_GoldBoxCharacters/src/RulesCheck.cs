using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Data.Por;

namespace GoldBox.Characters;

/// <summary>What is wrong with a character, for one game's rules. Errors break
/// the rules; warnings are legal but surprising.</summary>
public sealed record RuleIssue(string Severity, string Field, string Message)
{
    public override string ToString() => $"{Severity}: {Field}: {Message}";
}

/// <summary>
/// The rules Pool of Radiance's character screens enforce, read from the
/// installed program's own tables.
/// </summary>
public sealed class PorRulesCheck(GoldBox.Data.Por.PorProgramData program,
                                  BaseItemTable? items = null) : IRulesCheck
{
    private readonly BaseItemTable? items = items;
    /// <summary>
    /// Fails at construction when the program has no creation tables, so every lookup in Check can
    /// rely on them.
    /// </summary>
    private readonly CreationTables t = program.CreationTables()
        ?? throw new FormatException("the program is not Pool of Radiance DOS v1.3 (no Create tables)");
    /// <summary>
    /// May be null. MaxLevel then gives 1 for every class, and the experience warning is skipped.
    /// </summary>
    private readonly int[]? xp = program.ExperienceTable();

    /// <summary>The effects that raise Strength or Charisma; removing them gives
    /// the natural abilities.</summary>
    public static readonly byte[] AbilityEffects = [12, 14, 38];

    /// <summary>
    /// Builds a native record from the document so the game's effect and stat routines can work on
    /// it.
    /// </summary>
    private static EclCharacter Ecl(CharacterDocument c)
    {
        var n = new PorCharacterCodec().Encode(c);
        var e = new EclCharacter([.. n.Record], 285) { };
        e.Items.AddRange(n.Items.Select(i => i.ToArray()));
        e.Effects.AddRange(n.Effects.Select(x => x.ToArray()));
        return e;
    }

    /// <summary>The abilities a PoR native character has without the effects that
    /// raise its Strength or Charisma.</summary>
    /// <returns>The abilities the document has once those effects are removed.</returns>
    public static Abilities NaturalAbilities(CharacterDocument c)
    {
        if (!c.Effects.Any(e => AbilityEffects.Contains((byte)e.Id))
            || c.Native?.Format != "por-dos")
            return c.Abilities;             // no ability effect, or not a PoR native record
        var e = Ecl(c);
        var h = new EffectHandlers(_ => 0);
        // Walks from the end and rechecks the count, so the index stays in range if RemoveEffect
        // shortens the list.
        for (var i = e.Effects.Count - 1; i >= 0; i--)
            if (i < e.Effects.Count && AbilityEffects.Contains(e.Effects[i][0]))
                h.RemoveEffect(e, e.Effects[i][0], e.Effects[i]);
        // Only Str, StrExc and Cha come from the record with effects removed; the other abilities
        // are the document's own.
        return c.Abilities with
        {
            Str = e[EffectHandlers.Str],
            StrExc = e[EffectHandlers.StrExc],
            Cha = e[EffectHandlers.Cha],
        };
    }

    public string Rules => "por";

    public List<RuleIssue> Check(CharacterDocument c)
    {
        var issues = new List<RuleIssue>();
        var race = CharacterTerms.Code(PorCharacterCodec.Races, c.Race);
        void Error(string f, string m) => issues.Add(new RuleIssue("error", f, m));
        void Warn(string f, string m) => issues.Add(new RuleIssue("warning", f, m));

        // A code outside the race table is unknown; one inside it may still be a race that
        // creation does not offer.
        if (race < 0 || race >= PorCharacterCodec.Races.Count)
            Error("race", $"{c.Race} is not a PoR race");
        else if (!CharacterCreation.RaceCodes.Contains(race))
            Error("race", $"{c.Race} cannot be created in PoR");

        var gender = CharacterTerms.Code(CharacterTerms.Genders, c.Gender);
        // Only 0 and 1 pass, because the ability bounds below use the gender code as an offset
        // into the race record.
        if (gender is not (0 or 1))
            Error("gender", $"{c.Gender} is not a PoR gender");

        byte cls;
        try { cls = PorCharacterCodec.ClassCode([.. c.Classes.Select(x => x.Class)]); }
        catch (FormatException ex) { Error("classes", ex.Message); return issues; }
        // Stops here because the class code indexes the class-offer, alignment and minimum-ability
        // tables below.
        if (cls == 0x11) { Error("classes", "no player class"); return issues; }

        // Each race owns 12 bytes from 0x3E17: a count, then up to 11 offered class codes, so race
        // 2 reads from 0x3E2F. Race 0 skips this check, the ability checks and the racial limit.
        if (race > 0 && race < PorCharacterCodec.Races.Count && !List(CreationTables.ClassesByRace + 12 * race, 12).Contains(cls))
            Error("classes",
                $"{string.Join("/", c.Classes.Select(x => x.Class))} is not offered to a {c.Race}");

        var ali = CharacterTerms.Code(CharacterTerms.Alignments, c.Alignment);
        // Each class owns ten bytes: a count, then up to nine alignment codes.
        if (!List(CreationTables.AlignmentsByClass + 10 * cls, 10).Contains(ali))
            Error("alignment",
                $"{c.Alignment} is not offered to a {string.Join("/", c.Classes.Select(x => x.Class))}");

        if (race > 0 && gender is 0 or 1)
        {
            // The natural abilities must be in the race's range and at least the
            // class minimums, with Wis 13+ for a multi-classed cleric.
            var a = NaturalAbilities(c);
            // Only warns, because the stored value is legal. The range checks below use the
            // natural value.
            if (a.Str != c.Abilities.Str || a.StrExc != c.Abilities.StrExc)
                Warn("abilities.str",
                    $"{c.Abilities.Str}/{c.Abilities.StrExc} comes from effects (Enlarge, " +
                    $"Strength, gauntlets); PoR's own value, checked here, is {a.Str}/{a.StrExc}");
            if (a.Cha != c.Abilities.Cha)
                Warn("abilities.cha",
                    $"{c.Abilities.Cha} comes from Friends; PoR's own value, checked here, is {a.Cha}");
            // The race's 16 bytes are the Str minimum by gender at 0/1 and its maximum at 2/3, the
            // exceptional strength cap by gender at 4/5, then minimum and maximum pairs for Int,
            // Wis, Dex, Con and Cha.
            Range("str", a.Str, R(gender), R(2 + gender), 0);
            Range("int", a.Int, R(6), R(7), 1);
            Range("wis", a.Wis, R(8), R(9), 2);
            Range("dex", a.Dex, R(10), R(11), 3);
            Range("con", a.Con, R(12), R(13), 4);
            Range("cha", a.Cha, R(14), R(15), 5);
            if (CharacterCreation.IsClericMulti(cls) && a.Wis < 13)
                Error("abilities.wis", $"{a.Wis} is below 13, the multi-class cleric minimum");
            // Here only a fighter level counts toward exceptional strength.
            var warrior = c.Classes.Any(x => x.Class == "fighter" && x.Level > 0);
            if (a.StrExc != 0)
            {
                if (a.Str != 18 || !warrior)
                    Error("abilities.strExc", "exceptional strength needs Str 18 and a fighter level");
                else if (a.StrExc > R(4 + gender))
                    Error("abilities.strExc", $"{a.StrExc} is above the race's {R(4 + gender)}");
            }
        }

        foreach (var l in c.Classes)
        {
            // IndexOf gives -1 for a class without a level slot; MaxLevel then gives 1 and
            // RaceLimit gives null.
            var slot = PorCharacterCodec.LevelSlots.ToList().IndexOf(l.Class);
            if (l.Level < 1) { Error($"classes.{l.Class}", $"level {l.Level}"); continue; }
            var max = MaxLevel(slot);
            if (l.Level > max)
                Error($"classes.{l.Class}", $"level {l.Level} is above PoR's {max}");
            // The racial limit is judged on the stored Str, not the natural value.
            if (race > 0 && RaceLimit(race, slot, c.Abilities.Str) is { } lim && l.Level > lim)
                Error($"classes.{l.Class}", $"level {l.Level} is above the {c.Race} limit {lim}");
            // A level needs its class's experience threshold.
            if (xp is not null && slot >= 0 && l.Level is >= 2 and <= 9)
            {
                // Fourteen thresholds per slot, indexed by level, so slot 1 at level 3 reads
                // xp[17]. A negative threshold is not checked, and a shortfall only warns.
                var need = xp[slot * 14 + l.Level];
                if (need >= 0 && c.Experience < need)
                    Warn("experience",
                        $"{c.Experience} is below the {need} a level-{l.Level} {l.Class} needs");
            }
        }

        if (c.HitPoints.Current > c.HitPoints.Max)
            Error("hitPoints.current", $"{c.HitPoints.Current} is above the maximum {c.HitPoints.Max}");

        if (c.Spells is { } s)
        {
            // Ids must come from PoR's table and lie in 1..56, across the known, memorized and
            // pending lists alike.
            if (s.Table != "por") Error("spells", $"spell ids are {s.Table}'s, not PoR's");
            foreach (var id in s.Known.Concat(s.Memorized).Concat(s.Pending))
                if (id is < 1 or > 56)
                    Error("spells", $"spell id {id} is not a PoR spell");
        }

        // PoR's item table has 128 types.
        foreach (var it in c.Items)
            if (it.Table != "por")
                Error("items", $"an item of {it.Table}'s table");
            else if (it.Type is < 0 or >= 128)
                Error("items", $"item type {it.Type} is not in PoR's table");

        foreach (var e in c.Effects)
            if (e.Table != "por")
                Error("effects", $"an effect of {e.Table}'s numbering");

        if (c.Edited) Warn("edited", "changed by the editor outside the rules");

        // The game rebuilds the derived fields before it shows or uses them.
        // Only checked when the installed program's item tables are at hand.
        if (items is not null && c.Native?.Format == "por-dos"
            && c.Items.All(i => i.Table == "por"))
        {
            var e = Ecl(c);
            // Recalculate rewrites e.Record in place, so the bytes are copied first and each
            // derived range is compared against the copy.
            var before = e.Record.ToArray();
            StatRecalc.Recalculate(e, items);
            var changed = Derived
                .Where(d => !before.AsSpan(d.At, d.Length).SequenceEqual(e.Record.AsSpan(d.At, d.Length)))
                .Select(d => d.Name).ToList();
            if (changed.Count > 0)
                Warn("derived", string.Join(", ", changed) +
                    " differ from PoR's stat recalculation (the game rebuilds them before " +
                    "it shows or uses them)");
        }

        // R and Min capture race and cls. Min reads the class's six minimums in the order Str,
        // Int, Wis, Dex, Con, Cha, which matches Range's stat argument.
        byte R(int ch) => t.At(CreationTables.RaceLimits + race * 16 + ch);
        byte Min(int stat) => t.At(CreationTables.ClassMinimums + cls * 6 + stat);
        void Range(string name, int v, int lo, int hi, int stat)
        {
            lo = Math.Max(lo, Min(stat));       // the per-class minimum raises the lower bound
            if (v < lo || v > hi) Error($"abilities.{name}", $"{v} is outside {lo}..{hi}");
        }
        return issues;
    }

    /// <summary>The highest level a class slot reaches in the program's experience
    /// table.</summary>
    public int MaxLevel(int slot)
    {
        // Without an experience table, or for an unknown slot, only level 1 is allowed.
        if (xp is null || slot < 0) return 1;
        var max = 1;
        // The last level with a non-negative threshold wins, not the first gap: thresholds valid
        // through level 8 and negative at 9 give 8.
        for (var l = 2; l <= 9; l++)
            if (xp[slot * 14 + l] >= 0) max = l;
        return max;
    }

    /// <summary>One class's level ceiling for a race: the first level at which the
    /// game's racial limit stops the class, or null when none up to 20 does.</summary>
    public static int? RaceLimit(int race, int slot, int str)
    {
        if (slot < 0) return null;
        // A scratch record with only race, Str and the slot's level byte set. The level rises from
        // 1 to 20 until the game's own limit test stops it.
        var c = new EclCharacter(null, 285)
        {
            [0x2E] = (byte)race,
            [0x10] = (byte)str,
        };
        for (var lv = 1; lv <= 20; lv++)
        {
            c[0x96 + slot] = (byte)lv;
            if (LevelStats.RaceLimitStops(c, slot)) return lv;
        }
        return null;
    }

    private List<int> List(int at, int max)
    {
        // The first byte counts the entries and is capped at max-1 so the read stays inside the
        // record. A count of 15 with max 12 yields 11 codes; a count of 0 yields none, so nothing
        // matches.
        var n = Math.Min(t.At(at), (byte)(max - 1));
        return Enumerable.Range(1, n).Select(k => (int)t.At(at + k)).ToList();
    }

    /// <summary>The derived fields PoR's stat recalculation rewrites, as offset and
    /// length in the record.</summary>
    private static readonly (string Name, int At, int Length)[] Derived =
    [
        ("sweep level", 0x6B, 1),
        ("item count", 0xC7, 1),
        ("hands", 0x100, 1),
        ("save bonus", 0x101, 1),
        ("weight", 0x102, 2),
        ("THAC0", 0x110, 1),
        ("AC", 0x111, 2),
        ("attack dice", 0x115, 6),
        ("movement", 0x11C, 1),
    ];
}
