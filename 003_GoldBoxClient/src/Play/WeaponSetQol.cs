using GoldBox.Client.Input;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Data.Module;
using System.Text.Json.Nodes;

namespace GoldBox.Client.Play;

/// <summary>Player-facing weapon-set marks: the mark keys, the item screen letters, the spare-weapon line and their save section.</summary>
public static class WeaponSetQol
{
    public const string SectionKey = "weaponSets";
    /// <summary>
    /// These three codes are the ones IsMarkAction recognises.
    /// </summary>
    public const int MarkMeleeAction = -30, MarkMissileAction = -31, MarkCycleAction = -32;
    public const int SetsColumn = 24;
    public const string SetsWord = "SETS";

    public static ClientSettings? Settings { get; set; }
    /// <summary>
    /// With no settings assigned the feature counts as off.
    /// </summary>
    public static bool On => Settings?.WeaponSets ?? false;

    /// <summary>The party's weapon sets from the remembered marks; hooks may adjust them before they are returned.</summary>
    public static WeaponSets? Current(Action<WeaponSets>? hooks = null)
    {
        if (!On) return null;
        // The sets are rebuilt from the marks on every call, so hooks change only the returned
        // instance.
        var sets = new WeaponSets(Marks);
        hooks?.Invoke(sets);
        return sets;
    }

    public static bool IsMarkAction(int action) => action is MarkMeleeAction or MarkMissileAction or MarkCycleAction;

    /// <summary>M/F on the keyboard, the left stick on a gamepad.</summary>
    public static int? MarkAction(ActionInput input)
        => !On ? null : input.NewInput switch
        {
            (InputDevice.Keyboard, "M") => MarkMeleeAction,
            (InputDevice.Keyboard, "F") => MarkMissileAction,
            (InputDevice.Gamepad, "LeftStick") => MarkCycleAction,
            _ => null,
        };

    /// <summary>Toggle or cycle an item's mark according to the key and what the item can do.</summary>
    public static void Apply(EclCharacter c, byte[] item, int action, BaseItemTable types)
    {
        // The type table row is picked by item byte 46. Kind 1 counts as versatile. Kind 0 with
        // column 12 above 1 counts as ranged.
        byte kind = types[item[46], 0];
        bool versatile = kind == 1;
        bool ranged = kind == 0 && types[item[46], 12] > 1;
        bool both = WeaponSets.CanStrikeAdjacent(types, item);
        var current = Marks.Role(item);
        // Pressing a key on the role an item already has clears it. The guards are tried in order,
        // so M gives an item that can strike adjacent the Melee role before Versatile is
        // considered. Cycle goes None, Melee, Missile when ranged, then None. A null role leaves
        // the marks as they are.
        WeaponRole? role = action switch
        {
            MarkMeleeAction when both => current == WeaponRole.Melee ? WeaponRole.None : WeaponRole.Melee,
            MarkMeleeAction when versatile => current == WeaponRole.Versatile ? WeaponRole.None : WeaponRole.Versatile,
            MarkMissileAction when ranged => current == WeaponRole.Missile ? WeaponRole.None : WeaponRole.Missile,
            MarkCycleAction when versatile => current == WeaponRole.Versatile ? WeaponRole.None : WeaponRole.Versatile,
            MarkCycleAction when both => current switch
            {
                WeaponRole.None => WeaponRole.Melee,
                WeaponRole.Melee => ranged ? WeaponRole.Missile : WeaponRole.None,
                _ => WeaponRole.None,
            },
            MarkCycleAction when ranged => current == WeaponRole.Missile ? WeaponRole.None : WeaponRole.Missile,
            _ => null,
        };
        if (role is { } r) Marks.Mark(c, item, r);
    }

    /// <summary>The letter a marked item shows in the item screen: M melee, F missile, B both, S shield, blank otherwise.</summary>
    public static char MarkLetter(EclCharacter c, byte[] item, BaseItemTable? types)
    {
        if (!On || types is null) return ' ';
        var toggles = new WeaponSets(Marks);
        var s = toggles.Sets(types, c);
        // Items are matched by reference, so two identical items are still told apart.
        bool melee = ReferenceEquals(item, s.Melee), ranged = ReferenceEquals(item, s.Missile);
        if (melee && ranged) return 'B';
        if (melee) return 'M';
        if (ranged) return 'F';
        return ReferenceEquals(item, s.Shield) ? 'S' : ' ';
    }

    /// <summary>The set weapon not in hand to switch to: the missile one first, else the melee one; none when one item serves both.</summary>
    public static (string Line, byte[] Payload)? Spare(EclCharacter c, byte[]? inHand, BaseItemTable? types)
    {
        if (!On || types is null) return null;
        var s = new WeaponSets(Marks).Sets(types, c);
        // When one item fills both roles there is nothing to switch to.
        if (s.Melee is not null && ReferenceEquals(s.Melee, s.Missile)) return null;
        // The missile weapon is offered ahead of the melee one.
        if (s.Missile is not null && !ReferenceEquals(s.Missile, inHand)) return ("FIRE", s.Missile);
        return s.Melee is not null && !ReferenceEquals(s.Melee, inHand) ? ("MELEE", s.Melee) : null;
    }

    // Marks are saved by member name, with each item's slot index and key.
    public static void Register(QolSaveSections qol, Func<IEnumerable<EclCharacter>> party)
        => qol.Register(SectionKey, () => Write(party()), Read, null);

    public static JsonNode? Write(IEnumerable<EclCharacter> party)
    {
        var members = Marks.Snapshot(party);
        // Null is returned when no member has any mark.
        if (members.Count == 0) return null;
        var array = new JsonArray();
        foreach (var m in members)
        {
            var o = new JsonObject { ["name"] = m.Name };
            Put("melee", m.Melee, o);
            Put("shield", m.Shield, o);
            Put("missile", m.Missile, o);
            array.Add(o);
        }
        return new JsonObject { ["members"] = array };

        static void Put(string k, WeaponSetMarks.MarkRef? r, JsonObject o)
        {
            // A role with no mark leaves its key out entirely.
            if (r is not null) o[k] = new JsonObject { ["index"] = r.Index, ["item"] = r.Key };
        }
    }

    public static WeaponSetMarks Marks { get; } = new();

    public static void Read(JsonNode node)
    {
        var loaded = new List<WeaponSetMarks.MemberMarks>();
        if (node?["members"] is JsonArray array)
            foreach (var m in array)
            {
                if (m?["name"]?.GetValue<string>() is not { } name) continue;
                loaded.Add(new WeaponSetMarks.MemberMarks(name, Ref("melee"), Ref("shield"), Ref("missile")));

                // A role whose index is missing or negative, or whose item is not a string, reads
                // as unmarked. The member is still kept.
                WeaponSetMarks.MarkRef? Ref(string k)
                    => m![k] is not JsonObject { } o
                       || o["index"] is not JsonValue { } indexValue
                       || !indexValue.TryGetValue(out int index)
                       || index < 0
                       || o["item"] is not JsonValue { } itemValue
                       || !itemValue.TryGetValue(out string? itemKey)
                        ? null
                        : new WeaponSetMarks.MarkRef(index, itemKey);
            }
        // The list is passed to Load even when nothing was read.
        Marks.Load(loaded);
    }
}
