/*
 * Runs a manifest-driven character transfer: Apply picks the manifest entry matching the
 * character's native format and folds each step over an immutable CharacterDocument, collecting a
 * human-readable change log. TransferContext supplies the codecs and the Curse program that some
 * steps need. The re-encoding steps describe their effect by comparing the character before and
 * after with Differences. Every step returns a new document built with "with", so the caller's
 * input is never mutated.
 */
using GoldBox.Data.Module;

namespace GoldBox.Characters;

/// <summary>Inputs the transfer ops need beyond the character itself. Only the PoR →
/// Curse transfer uses it, carrying the player's Curse program; per-file, not per
/// game, so a module names its character codec and the app supplies the rest.</summary>
public sealed record TransferContext
{
    /// <summary>
    /// Required only by the cotabPorImport step, which throws if it is null.
    /// </summary>
    public CotabProgram? Cotab { get; init; }
    /// <summary>Icon palette indices pairing the party's XP icons to their CHARACTER.SAV
    /// records.</summary>
    public byte[]? AmigaIconPairs { get; init; }

    /// <summary>
    /// The two PoR formats get fresh codecs built with AmigaIconPairs, which may be null. Any other
    /// format name is looked up in CharacterFormats.
    /// </summary>
    public ICharacterCodec Codec(string format) => format switch
    {
        "por-dos" => new PorCharacterCodec(AmigaIconPairs),
        "por-amiga" => new PorAmigaCharacterCodec(AmigaIconPairs),
        _ => CharacterFormats.Get(format),
    };
}

/// <summary>The two halves of a transfer: applying a manifest document to a character
/// built from its source, and telling two characters apart (the byte diff).</summary>
public static class TransferRules
{
    /// <summary>The pipeline: pick the manifest entry by the character's native format
    /// (or "*"), run its ops; result + change log. For some steps the change log is the only
    /// place the loss is legible (the status flag is genuinely unrepresentable in CotAB).</summary>
    public static TransferResult Apply(this TransferDocument doc, CharacterDocument c, TransferContext? context = null)
    {
        // A character with no native record is matched as "built".
        var from = c.Native?.Format ?? "built";
        // Entries are tried in list order and the first exact or "*" match wins, so a "*" listed
        // before an exact entry shadows it.
        var entry = doc.Accepts.FirstOrDefault(e => e.From == from || e.From == "*")
            ?? throw new ArgumentException($"{doc.Target} takes no characters from {from} (it takes {string.Join(", ", doc.Accepts.Select(e => e.From))})");
        var changes = new List<string>();
        foreach (var step in entry.Steps)
            c = Apply(step, c, changes, context ?? new());
        return new TransferResult(c, changes);
    }

    /// <summary>One manifest op. Changes records each visible change and its reason.</summary>
    public static CharacterDocument Apply(this TransferStep step, CharacterDocument c, List<string> changes, TransferContext context)
    {
        // Appended to every log line this step writes, e.g. " (Curse limit)"; it is empty when the
        // step has no note.
        var why = step.Note is null ? "" : $" ({step.Note})";
        switch (step.Op)
        {
            case "capLevel":
            {
                var max = step.Max ?? throw new FormatException("capLevel needs max");
                return c with
                {
                    Classes = c.Classes.Select(cl =>
                    {
                        // Because && binds tighter than ||, a class is left alone if a Class
                        // filter is set and names another class, or if it is already at or below
                        // max.
                        if (step.Class is not null && step.Class != cl.Class || cl.Level <= max) return cl;
                        changes.Add($"{cl.Class} level {cl.Level} → {max}{why}");
                        return cl with { Level = max };
                    }).ToList()
                };
            }
            case "capMoney":
            case "setMoney":
            {
                // Changes go into a copy, so iterating c.Money stays valid and the input keeps its
                // old amounts.
                var money = new SortedDictionary<string, int>(c.Money);
                foreach (var (kind, amount) in c.Money)
                {
                    // An empty Kinds list means every money kind is affected.
                    if (step.Kinds.Count > 0 && !step.Kinds.Contains(kind)) continue;
                    // setMoney with no Value sets 0; capMoney with no Max leaves amounts uncapped.
                    // Example: gold 5000 under capMoney max 3000 becomes 3000 and logs "gold 5000
                    // → 3000".
                    var to = step.Op == "setMoney" ? step.Value.GetValueOrDefault() : Math.Min(amount, step.Max ?? int.MaxValue);
                    if (to == amount) continue;
                    changes.Add($"{kind} {amount} → {to}{why}");
                    money[kind] = to;
                }
                return c with { Money = money };
            }
            case "clearEffects":
                // Effects are always replaced with an empty list, but a log line appears only if
                // there were some.
                if (c.Effects.Count > 0) changes.Add($"{c.Effects.Count} effects cleared{why}");
                return c with { Effects = [] };
            case "healFull":
                if (c.HitPoints.Current != c.HitPoints.Max) changes.Add($"HP {c.HitPoints.Current} → {c.HitPoints.Max}{why}");
                return c with { HitPoints = c.HitPoints with { Current = c.HitPoints.Max } };
            case "dropItems":
            {
                // An item survives only when Types is non-empty and does not list its type. With
                // an empty Types list, every item is dropped.
                var kept = c.Items.Where(i => step.Types.Count > 0 && !step.Types.Contains(i.Type)).ToList();
                if (kept.Count != c.Items.Count) changes.Add($"{c.Items.Count - kept.Count} items dropped{why}");
                return c with { Items = kept };
            }
            case "setStatus":
            {
                var to = step.Status ?? throw new FormatException("setStatus needs status");
                if (to != c.Status) changes.Add($"status {c.Status} → {to}{why}");
                return c with { Status = to };
            }
            case "mapSpells":
            {
                // A character without a spell block passes through unchanged, even when map or
                // table is missing.
                if (c.Spells is null) return c; // no spells to map (a fighter; or not an infinity character)
                var map = step.Map ?? throw new FormatException("mapSpells needs map");
                var table = step.Table ?? throw new FormatException("mapSpells needs table");
                // Manifest map keys are invariant-culture strings of the old ids. An id with no
                // entry is removed and logged, e.g. known spell 12 with no key "12" gives "known
                // spell 12 dropped (no <table> spell)".
                List<int> Map(List<int> ids, string what)
                {
                    var o = new List<int>();
                    foreach (var id in ids)
                        if (map.TryGetValue(id.ToString(System.Globalization.CultureInfo.InvariantCulture), out var n)) o.Add(n);
                        else changes.Add($"{what} spell {id} dropped (no {table} spell){why}");
                    return o;
                }
                return c with { Spells = c.Spells with
                {
                    Table = table, Known = Map(c.Spells.Known, "known"),
                    Memorized = Map(c.Spells.Memorized, "memorised"), Pending = Map(c.Spells.Pending, "pending")
                } };
            }
            case "encode":
            {
                // Round trip: a different format's record genuinely differs (growth
                // anchors, dice, field widths); the change list is the byte diff.
                var codec = context.Codec(step.Codec ?? throw new FormatException("encode needs codec"));
                // Encoding then decoding shows exactly what the target record can hold. History
                // and Edited are copied from the source onto the decoded result.
                var d = codec.Decode(codec.Encode(c), c.Id) with { History = c.History, Edited = c.Edited };
                // Changing format logs the field differences. Rewriting in the same format logs a
                // single line instead.
                if (c.Native?.Format != codec.Format) changes.AddRange(Differences(c, d).Select(s => s + why));
                else changes.Add($"record written as {codec.Format}{why}");
                return d;
            }
            case "cotabPorImport":
            {
                // Only a PoR character can become a Curse one.
                if (c.Native?.Format != "por-dos")
                    throw new ArgumentException($"{c.Name}: Curse imports PoR characters only");
                var sim = context.Cotab ?? throw new ArgumentException(
                    "the PoR → Curse transfer needs the player's Curse of the Azure Bonds program (START.EXE): give its folder");
                // Each option is switched on by naming its fix in the step's Fixes list.
                var copt = new CotabPorImport.Options
                {
                    FixStrength = step.Fixes.Contains("cotab-import-strength"),
                    ThiefResidue = step.Fixes.Contains("cotab-thief-residue") ? 0 : 7
                };
                // The character is written as a PoR DOS record without icon pairs, converted by
                // the player's Curse program, and read back with the Curse codec.
                var sav = CotabPorImport.Convert(new PorCharacterCodec(null).Encode(c), sim, copt);
                var d = new CotabCharacterCodec().Decode(sav, c.Id) with { History = c.History, Edited = c.Edited };
                changes.AddRange(Differences(c, d).Select(s => s + why));
                // This line is added on top of the general diff when the conversion lowered
                // exceptional Str.
                if (d.Abilities.StrExc < c.Abilities.StrExc)
                    changes.Add($"exceptional Str capped at Curse's {c.Race} limit {d.Abilities.StrExc}{why}");
                return d;
            }
            default:
                throw new FormatException($"unknown transfer step '{step.Op}'");
        }
    }

    /// <summary>Plain-English differences between two characters — one line each. The
    /// byte-level diff view is built on the decoded views; the transfer log uses the
    /// same field-by-field comparison.</summary>
    public static List<string> Differences(CharacterDocument a, CharacterDocument b)
    {
        var d = new List<string>();
        // Adds one "what old → new" line whenever the default equality comparer says the two
        // values differ.
        void F<T>(string what, T x, T y) { if (!EqualityComparer<T>.Default.Equals(x, y)) d.Add($"{what} {x} → {y}"); }
        // Fixes the ability order used both for the per-ability lines and for the
        // permanent-abilities comparison.
        int[] Ab(Abilities x) => [x.Str, x.Int, x.Wis, x.Dex, x.Con, x.Cha];

        F("name", a.Name, b.Name); F("race", a.Race, b.Race); F("alignment", a.Alignment, b.Alignment); F("age", a.Age, b.Age);
        string[] an = ["Str", "Int", "Wis", "Dex", "Con", "Cha"];
        for (var k = 0; k < 6; k++) F(an[k], Ab(a.Abilities)[k], Ab(b.Abilities)[k]);
        F("exceptional Str", a.Abilities.StrExc, b.Abilities.StrExc);
        // Logs the permanent scores only when the result keeps an Original block that differs from
        // its current scores.
        if (b.Abilities.Original is { } o && !Ab(o).SequenceEqual(Ab(b.Abilities)))
            d.Add($"permanent abilities {string.Join(" ", Ab(o))} (current {string.Join(" ", Ab(b.Abilities))})");
        // Only classes of the first character are checked, so a class present only in the second
        // produces no line.
        foreach (var c in a.Classes)
        {
            var bc = b.Classes.FirstOrDefault(x => x.Class == c.Class);
            if (bc is null) d.Add("class " + c.Class + " dropped"); else F(c.Class + " level", c.Level, bc.Level);
        }
        F("experience", a.Experience, b.Experience);
        F("max HP", a.HitPoints.Max, b.HitPoints.Max); F("HP", a.HitPoints.Current, b.HitPoints.Current);
        // Money kinds from both sides are compared in sorted order, with a kind missing on one
        // side counted as 0.
        foreach (var k in a.Money.Keys.Union(b.Money.Keys).Order())
            F(k, a.Money.GetValueOrDefault(k), b.Money.GetValueOrDefault(k));
        // Items are compared by count only.
        if (a.Items.Count != b.Items.Count) d.Add($"items {a.Items.Count} → {b.Items.Count}");
        var ea = a.Effects.Select(e => e.Id).ToList(); var eb = b.Effects.Select(e => e.Id).ToList();
        // Effect ids are compared in order, so a reordering alone is reported.
        if (!ea.SequenceEqual(eb)) d.Add($"effects [{string.Join(" ", ea)}] → [{string.Join(" ", eb)}]");
        var ka = a.Spells?.Known ?? []; var kb = b.Spells?.Known ?? [];
        // Known spells are compared as sets in both directions. Memorised and pending spells are
        // summed into a single count.
        if (ka.Except(kb).Any()) d.Add("spells forgotten: " + string.Join(" ", ka.Except(kb)));
        if (kb.Except(ka).Any()) d.Add("spells learned: " + string.Join(" ", kb.Except(ka)));
        var ma = (a.Spells?.Memorized.Count ?? 0) + (a.Spells?.Pending.Count ?? 0);
        var mb = (b.Spells?.Memorized.Count ?? 0) + (b.Spells?.Pending.Count ?? 0);
        F("memorised spells", ma, mb);
        F("THAC0", a.Thac0Base, b.Thac0Base);
        if (!a.Saves.SequenceEqual(b.Saves)) d.Add("saves " + string.Join(" ", a.Saves) + " → " + string.Join(" ", b.Saves));
        if (!a.ThiefSkills.SequenceEqual(b.ThiefSkills)) d.Add("thief skills " + string.Join(" ", a.ThiefSkills) + " → " + string.Join(" ", b.ThiefSkills));
        F("status", a.Status, b.Status);
        var iconsA = a.Appearance?.IconColors ?? []; var iconsB = b.Appearance?.IconColors ?? [];
        // Icon colours are printed as two-digit hex bytes.
        if (!iconsA.SequenceEqual(iconsB)) d.Add("icon colours " + string.Join(" ", iconsA.Select(x => x.ToString("X2", System.Globalization.CultureInfo.InvariantCulture))) + " → " + string.Join(" ", iconsB.Select(x => x.ToString("X2", System.Globalization.CultureInfo.InvariantCulture))));
        if (a.Native?.Format != b.Native?.Format) d.Add("record " + (a.Native?.Format ?? "none") + " → " + (b.Native?.Format ?? "none"));
        return d;
    }
}

/// <summary>
/// The transformed character together with the change log accumulated across all steps.
/// </summary>
public sealed record TransferResult(CharacterDocument Character, List<string> Changes);
