/*
 * Immutable records describe one character as a document: CharacterDocument holds identity, stats,
 * class levels, money, items, effects and history, and nests Abilities for the ability scores.
 * Members use init accessors, so values are set at construction or in a `with` copy. Id, Name,
 * Abilities and HitPoints are required, and most other members fall back to defaults.
 */
using System.Text.Json.Nodes;

namespace GoldBox.Characters;

public sealed record CharacterDocument
{
    /// <summary>
    /// Format defaults to this value, so a document built in code carries the current format tag
    /// unless Format is set explicitly.
    /// </summary>
    public const string CurrentFormat = "goldbox-character/1";

    public string Format { get; init; } = CurrentFormat;
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Gender { get; init; } = "";
    public string Race { get; init; } = "";
    public string Alignment { get; init; } = "";
    public int Age { get; init; }
    public required Abilities Abilities { get; init; }
    public List<ClassLevel> Classes { get; init; } = [];
    public long Experience { get; init; }
    public required HitPoints HitPoints { get; init; }
    public Drain Drain { get; init; } = Drain.None;
    /// <summary>
    /// A SortedDictionary keeps money entries ordered by key, so their enumeration order does not
    /// depend on insertion order.
    /// </summary>
    public SortedDictionary<string, int> Money { get; init; } = new();
    public SpellBook Spells { get; init; } = SpellBook.Empty;
    public List<int> Saves { get; init; } = [];
    public List<int> ThiefSkills { get; init; } = [];
    public int Thac0Base { get; init; }
    public int ArmorClassBase { get; init; }
    public int MovementBase { get; init; }
    public string Status { get; init; } = "okay";
    public NpcInfo? Npc { get; init; }
    public List<CharacterItem> Items { get; init; } = [];
    public List<CharacterEffect> Effects { get; init; } = [];
    public Appearance? Appearance { get; init; }
    public KrynnInfo Krynn { get; init; } = KrynnInfo.None;
    public BuckRogersInfo BuckRogers { get; init; } = BuckRogersInfo.None;
    /// <summary>
    /// These nullable members stay null when no value is given, unlike the plain ints above, which
    /// default to zero.
    /// </summary>
    public long? HighestExperience { get; init; }
    public int? MagicResistance { get; init; }
    public bool Edited { get; init; }
    public List<HistoryEntry> History { get; init; } = [];
    public NativeRecord Native { get; init; } = null!;
}

public sealed record Abilities
{
    public int Str { get; init; }
    public int StrExc { get; init; }
    public int Int { get; init; }
    public int Wis { get; init; }
    public int Dex { get; init; }
    public int Con { get; init; }
    public int Cha { get; init; }
    public int? Tch { get; init; }
    /// <summary>
    /// Original is itself an Abilities, so one record can carry a second set of scores; it is null
    /// when none is set.
    /// </summary>
    public Abilities? Original { get; init; }
}
