/*
 * Applies textual FIELD=VALUE edits to a character record one at a time, each step producing a new
 * copy through with-expressions. Apply runs ApplyOne in order. ApplyOne splits each edit, takes
 * the per-game bounds from LimitsOf, and dispatches on the lowercased field name to a branch that
 * validates the value and records a Change through the shared Note helper. Item field edits go to
 * EditItem, which reuses the same parse and note helpers, and 1-based item and effect positions
 * pass through Index. Any invalid edit throws ArgumentException, so Apply returns no partial
 * result and the caller's document is left as it was.
 */
using System.Globalization;

namespace GoldBox.Characters;

/// <summary>
/// The character sheet's editing lane: ordered edits against fields the engine keeps as
/// plain values — abilities (including check-equivalence), age, experience, hit points,
/// status, the named effects (timers + PARAM slots), the memorized queue, spells, levels,
/// and the install-verified item flags. Everything the game computes (THAC0, saves, the
/// dry-adventurer weight, the level text) is recomputed at serialization, never stored —
/// so an edit's truth is the game's. Each edit names what it did, so the caller reports,
/// and the whole set applies or fails as one.
/// </summary>
public static class CharacterEditor
{
    /// <summary>Apply the edits in order; return the new document and the changes made.</summary>
    public static (CharacterDocument Character, List<Change> Changes) Apply(
        CharacterDocument c, IEnumerable<string> edits)
    {
        // Changes accumulate across every edit, since each ApplyOne call appends to this same
        // list.
        var changes = new List<Change>();
        foreach (var edit in edits)
            c = ApplyOne(c, edit, changes);
        // Edited is set only when some edit actually moved a value. Note drops pairs that print
        // alike, so hp=10 on a character already at 10 leaves the document unmarked.
        if (changes.Count > 0)
            c = c with { Edited = true };
        return (c, changes);
    }

    /// <summary>The per-game valid bounds (the CotAB byte/slot changes PC1262/SAVGAM.S keep).</summary>
    public static EditLimits LimitsOf(CharacterDocument c) =>
        c.Native?.Format == "cotab-dos" ? EditLimits.Cotab : EditLimits.Por;

    /// <summary>
    /// Handles one edit and returns the next document, throwing ArgumentException on a malformed
    /// field, value or index.
    /// </summary>
    private static CharacterDocument ApplyOne(CharacterDocument c, string edit, List<Change> changes)
    {
        // Bounds are looked up for each edit and depend only on the document's native format,
        // which no edit here changes.
        var limits = LimitsOf(c);
        var separator = edit.IndexOf('=');
        // Rejects text with no '=' and text that starts with '=', where IndexOf gives -1 or 0.
        if (separator <= 0)
            throw new ArgumentException($"'{edit}': an edit is FIELD=VALUE");
        var add = edit[separator - 1] == '+';      // a spell may be added …
        var remove = edit[separator - 1] == '-';   // … or removed: the memorize commands' one switch
        // For "spell+=12" the separator is at 6 and the character before it is '+', so field
        // becomes "spell" and value becomes "12". Without a sign, the whole text before '=' is the
        // field.
        string field = edit[..(add || remove ? separator - 1 : separator)].Trim();
        string value = edit[(separator + 1)..].Trim();
        // The lowercased name drives the prefix checks below, while field keeps the caller's
        // casing for messages and Change records.
        string name = field.ToLowerInvariant();
        // Both sides are rendered with the invariant culture and compared as strings, and a Change
        // is recorded only when the texts differ.
        void Note(object before, object after)
        {
            string b = Convert.ToString(before, CultureInfo.InvariantCulture) ?? "";
            string a = Convert.ToString(after, CultureInfo.InvariantCulture) ?? "";
            if (b != a) changes.Add(new Change(field, b, a));
        }
        int Num(int lo, int hi)
        {
            // Parsing as long lets a value past int range fail the bounds check with the range
            // message instead of overflowing. After the check the cast to int is lossless, because
            // every hi passed here is at most int.MaxValue.
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
                || n < lo || n > hi)
                throw new ArgumentException($"{field}: '{value}' is not a number in {lo}..{hi}");
            return (int)n;
        }
        // Accepts yes/on/true/1 and no/off/false/0 in any letter case.
        bool Flag() => value.ToLowerInvariant() switch
        {
            "yes" or "on" or "true" or "1" => true,
            "no" or "off" or "false" or "0" => false,
            _ => throw new ArgumentException($"{field}: '{value}' is not yes or no"),
        };

        if (add || remove)
        {
            switch (field.ToLowerInvariant())
            {
                case "spell":
                {
                    var spells = c.Spells ?? throw new ArgumentException("the character has no spell book");
                    // The id must lie between 1 and the game's SpellCount, which is 56 or 100 in
                    // the EditLimits presets.
                    int id = Num(1, limits.SpellCount);
                    // Memorize one spell (add+=) or forget it (remove-=) — individual ids
                    // through the same 'add'/'subtract' switch as every bonus (SPELLUP.S),
                    // which is why they share this sign.
                    var known2 = spells.Known.ToList();
                    // Adding an id that is already known, or removing one that is not, records no
                    // change. The list is still copied, so the returned spell book does not share
                    // the original's list.
                    if (add && !known2.Contains(id))
                    {
                        known2.Add(id);
                        // Sorting keeps the known list ascending after an add, the same order that
                        // spells=all produces.
                        known2.Sort();
                        changes.Add(new Change($"spell {id}", "not known", "known"));
                    }
                    else if (remove && known2.Remove(id))
                        changes.Add(new Change($"spell {id}", "known", "not known"));
                    // A new document is returned even when nothing changed, with the spell book
                    // carrying the copied list.
                    return c with { Spells = spells with { Known = known2 } };
                }
                case "item" when remove:
                {
                    // Index turns the 1-based position into a 0-based one and throws when it falls
                    // outside the current list, which includes every position when the list is
                    // empty.
                    int i = Index(value, c.Items.Count, field);
                    // The change is recorded before removal, while the item's type can still be
                    // read. Later items shift down by one, so a later edit in the same batch must
                    // use their new positions.
                    changes.Add(new Change($"item {i + 1}", $"type {c.Items[i].Type}", "removed"));
                    var items2 = c.Items.ToList();
                    items2.RemoveAt(i);
                    return c with { Items = items2 };
                }
                case "effect" when remove:
                {
                    int i = Index(value, c.Effects.Count, field);
                    changes.Add(new Change($"effect {i + 1}", $"id {c.Effects[i].Id}", "removed"));
                    var effects2 = c.Effects.ToList();
                    effects2.RemoveAt(i);
                    return c with { Effects = effects2 };
                }
                default:
                    // Reached for any signed edit other than spell+=, spell-=, item-= and
                    // effect-=, for example item+= or hp-=.
                    throw new ArgumentException($"'{edit}': += / -= work on spell, item (-=) and effect (-=)");
            }
        }
        switch (field.ToLowerInvariant())
        {
            case "str" or "int" or "wis" or "dex" or "con" or "cha" or "strexc":
            {
                var ab = c.Abilities;
                // Exceptional strength takes 0..100, and the six scores take the game's
                // AbilityMin..AbilityMax, which is 1..25 in both presets.
                int v = field.ToLowerInvariant() == "strexc"
                    ? Num(0, 100) : Num(limits.AbilityMin, limits.AbilityMax);
                Note(Get(field.ToLowerInvariant()), v);
                return c with { Abilities = Set(field.ToLowerInvariant(), v) };

                // check-equivalence only: the engine never back-derives originals.
                int Get(string name) => name switch
                {
                    "str" => ab.Str, "int" => ab.Int, "wis" => ab.Wis, "dex" => ab.Dex,
                    "con" => ab.Con, "cha" => ab.Cha, _ => ab.StrExc,
                };
                // Each setter also writes the value into Original when one exists, so current and
                // original scores match after an edit, and a null Original stays null.
                Abilities Set(string name, int v) => name switch
                {
                    "str" => ab with { Str = v, Original = ab.Original is null ? null : ab.Original with { Str = v } },
                    "int" => ab with { Int = v, Original = ab.Original is null ? null : ab.Original with { Int = v } },
                    "wis" => ab with { Wis = v, Original = ab.Original is null ? null : ab.Original with { Wis = v } },
                    "dex" => ab with { Dex = v, Original = ab.Original is null ? null : ab.Original with { Dex = v } },
                    "con" => ab with { Con = v, Original = ab.Original is null ? null : ab.Original with { Con = v } },
                    "cha" => ab with { Cha = v, Original = ab.Original is null ? null : ab.Original with { Cha = v } },
                    _ => ab with { StrExc = v, Original = ab.Original is null ? null : ab.Original with { StrExc = v } },
                };
            }
            case "age":
            {
                int v = Num(0, limits.AgeMax);
                Note(c.Age, v);
                return c with { Age = v };
            }
            case "xp":
            {
                int v = Num(0, int.MaxValue);
                Note(c.Experience, v);
                return c with { Experience = v };
            }
            case "hp":
            {
                // Current, maximum and rolled hit points are each checked only against 0..HpMax
                // (255 in both presets) and set independently of one another.
                int v = Num(0, limits.HpMax);
                Note(c.HitPoints.Current, v);
                return c with { HitPoints = c.HitPoints with { Current = v } };
            }
            case "hpmax":
            {
                int v = Num(0, limits.HpMax);
                Note(c.HitPoints.Max, v);
                return c with { HitPoints = c.HitPoints with { Max = v } };
            }
            case "hprolled":
            {
                int v = Num(0, limits.HpMax);
                Note(c.HitPoints.Rolled, v);
                return c with { HitPoints = c.HitPoints with { Rolled = v } };
            }
            case "status":
            {
                string v = value.ToLowerInvariant();
                // The value is lowercased before the lookup, so the stored status is the lowercase
                // form.
                if (!CharacterTerms.Statuses.Contains(v))
                    throw new ArgumentException(
                        $"status: '{value}' is not one of {string.Join(", ", CharacterTerms.Statuses)}");
                Note(c.Status, v);
                return c with { Status = v };
            }
            case "drain":
                // Only "none" is handled for drain, effects and memorized. Any other value breaks
                // out of the switch, matches no prefix below, and ends in the unknown-field error.
                if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    // The before-text is the drained level count, or "none" when there is no
                    // drain, so clearing an absent drain records nothing.
                    Note(c.Drain is { } d ? $"{d.Levels} levels" : "none", "none");
                    return c with { Drain = null };
                }
                break;
            case "effects":
                if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    // The change is reported as a count, for example 4 -> 0.
                    Note(c.Effects.Count, 0);
                    return c with { Effects = new List<CharacterEffect>() };
                }
                break;
            case "memorized":
                if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    var spells = c.Spells ?? throw new ArgumentException("the character has no spell book");
                    // Memorized and pending spells are reported as one combined count: 3 memorized
                    // plus 2 pending shows as 5 -> 0.
                    Note(spells.Memorized.Count + spells.Pending.Count, 0);
                    return c with { Spells = spells with { Memorized = new(), Pending = new() } };
                }
                break;
            case "spells":
            {
                var spells = c.Spells ?? throw new ArgumentException("the character has no spell book");
                // "all" yields the ids 1 through SpellCount in ascending order.
                List<int> known = value.ToLowerInvariant() switch
                {
                    "all" => Enumerable.Range(1, limits.SpellCount).ToList(),
                    "none" => new(),
                    _ => throw new ArgumentException("spells: all or none (spell+=ID / spell-=ID for one)"),
                };
                Note(spells.Known.Count, known.Count);
                return c with { Spells = spells with { Known = known } };
            }
        }
        if (name.StartsWith("level.", StringComparison.Ordinal))
        {
            // Skips the six characters of "level.". The remainder is lowercase, and the ordinal
            // comparison means only a class stored in lowercase can match.
            var cls = name[6..];
            int slot = c.Classes.FindIndex(x => x.Class == cls);
            if (slot < 0)
                throw new ArgumentException(
                    $"{field}: the character has no {cls} class ({string.Join(", ", c.Classes.Select(x => x.Class))})");
            int level = Num(0, limits.LevelMax);
            Note(c.Classes[slot].Level, level);
            var classes = c.Classes.ToList();
            classes[slot] = classes[slot] with { Level = level };
            return c with { Classes = classes };
        }
        if (name.StartsWith("money.", StringComparison.Ordinal))
        {
            var kind = name[6..];
            // A kind is accepted when the character already holds it, or when it is among the
            // first MoneyKinds names of CharacterTerms.Money.
            if (!c.Money.ContainsKey(kind) && !CharacterTerms.Money.Take(limits.MoneyKinds).Contains(kind))
                throw new ArgumentException($"{field}: no money kind {kind} in this game");
            int grams = Num(0, limits.MoneyMax);
            // An absent kind reads as 0, so setting it to 0 records no change but still adds the
            // key.
            Note(c.Money.GetValueOrDefault(kind), grams);
            // The copy keeps keys sorted and leaves the original dictionary untouched.
            var money = new SortedDictionary<string, int>(c.Money) { [kind] = grams };
            return c with { Money = money };
        }
        if (name.StartsWith("item.", StringComparison.Ordinal))
            return EditItem(c, field, name, Num, Flag, Note);
        if (name.StartsWith("effect.", StringComparison.Ordinal))
        {
            // For "effect.2.minutes" the parts are effect, 2 and minutes. A missing part reads as
            // null, which both Index and the switch reject.
            var parts = name.Split('.');
            int i = Index(parts.ElementAtOrDefault(1), c.Effects.Count, field);
            var effect = c.Effects[i];
            var effects = c.Effects.ToList();
            switch (parts.ElementAtOrDefault(2))
            {
                case "minutes":
                    // Timer minutes take an unsigned 16-bit range, and the parameter takes an
                    // unsigned byte range.
                    int minutes = Num(0, 65535);
                    Note(effect.Minutes, minutes);
                    effects[i] = effect with { Minutes = minutes };
                    break;
                case "param":
                    int param = Num(0, 255);
                    Note(effect.Param, param);
                    effects[i] = effect with { Param = param };
                    break;
                default:
                    throw new ArgumentException($"{field}: an effect's fields are minutes and param");
            }
            return c with { Effects = effects };
        }
        throw new ArgumentException($"unknown field '{field}'");
    }

    private static int Index(string text, int count, string field)
    {
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
            || i < 1 || i > count)
            throw new ArgumentException($"{field}: '{text}' is not 1..{count}");
        // Text "1" with a count of 3 returns 0, and "0" or "4" throws.
        return i - 1;
    }

    /// <summary>One item's verified flags (the item engine, its fields in the record doc).</summary>
    private static CharacterDocument EditItem(CharacterDocument c, string field, string f,
        Func<int, int, int> num, Func<bool> flag, Action<object, object> note)
    {
        // f is the lowercased name, so item.2.saveBonus reaches the savebonus case.
        var parts = f.Split('.');
        int i = Index(parts.ElementAtOrDefault(1), c.Items.Count, field);
        var item = c.Items[i];
        var items = c.Items.ToList();
        switch (parts.ElementAtOrDefault(2))
        {
            case "plus":
                // Plus and save bonus take the signed byte range, count takes an unsigned byte,
                // and value and weight take an unsigned 16-bit range.
                int plus = num(-128, 127);
                note(item.Plus, plus);
                items[i] = item with { Plus = plus };
                break;
            case "savebonus":
                int save = num(-128, 127);
                note(item.SaveBonus, save);
                items[i] = item with { SaveBonus = save };
                break;
            case "count":
                int count = num(0, 255);
                note(item.Count, count);
                items[i] = item with { Count = count };
                break;
            case "value":
                int value = num(0, 65535);
                note(item.Value, value);
                items[i] = item with { Value = value };
                break;
            case "weight":
                int weight = num(0, 65535);
                note(item.Weight, weight);
                items[i] = item with { Weight = weight };
                break;
            case "readied":
                bool readied = flag();
                // Flags are noted as yes/no text, so the change report uses the same wording the
                // edit accepts.
                note(item.Readied ? "yes" : "no", readied ? "yes" : "no");
                items[i] = item with { Readied = readied };
                break;
            case "identified":
                // CotAB has three states: fully known; one-use unknown (4); otherwise
                // unknown (6) — the exact identify routine merges value 0's bit 6 in, so
                // unidentified must be 6 while plus stays 0, and knowledge is b5.
                bool identified = flag();
                // An item counts as identified only when its mask is 0.
                note(item.HiddenMask == 0 ? "yes" : "no", identified ? "yes" : "no");
                // Unidentifying keeps a nonzero mask as it is and only fills an empty one from the
                // type: type 52 gets 4 and type 10 gets 6.
                items[i] = item with { HiddenMask = identified ? 0
                    : item.HiddenMask != 0 ? item.HiddenMask : ItemIdentification.UnidentifiedMask(item.Type) };
                break;
            case "cursed":
                bool cursed = flag();
                note(item.Cursed ? "yes" : "no", cursed ? "yes" : "no");
                items[i] = item with { Cursed = cursed };
                break;
            default:
                throw new ArgumentException(
                    $"{field}: an item's fields are plus, saveBonus, count, value, weight, readied, identified, cursed");
        }
        return c with { Items = items };
    }

    /// <summary>The report lane's memory: what the command changed (the group pattern).</summary>
    public sealed record Change(string Field, string Before, string After)
    {
        /// <summary>
        /// Renders as, for example, "hp: 10 -&gt; 20".
        /// </summary>
        public override string ToString() => $"{Field}: {Before} -> {After}";
    }
}

/// <summary>
/// One game's valid bounds for the edit ranges (the CotAB byte/slot changes
/// PC1262/SAVGAM.S keep).
/// </summary>
public sealed record EditLimits(int AbilityMin, int AbilityMax, int LevelMax, int HpMax,
    int AgeMax, int MoneyMax, int MoneyKinds, int SpellCount)
{
    /// <summary>
    /// The two presets differ only in the last value, the spell count: 56 here and 100 below.
    /// </summary>
    public static readonly EditLimits Por = new(1, 25, 40, 255, 65535, 65535, 7, 56);
    public static readonly EditLimits Cotab = new(1, 25, 40, 255, 65535, 65535, 7, 100);
}

public static class ItemIdentification
{
    /// <summary>
    /// Types 50 through 58 inclusive give 4, and every other type, including negative ones, gives
    /// 6.
    /// </summary>
    public static int UnidentifiedMask(int type) => type is >= 50 and <= 58 ? 4 : 6;
}
