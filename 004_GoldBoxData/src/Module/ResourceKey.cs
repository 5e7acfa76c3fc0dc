using System.Globalization;

namespace GoldBox.Data.Module;

/// <summary>
/// Every kind of content a module can address.
/// </summary>
public enum ResourceKind
{
    /// <summary>Compiled scripts.</summary>
    Script,

    /// <summary>Walls+features maps; unbanked.</summary>
    Map,

    /// <summary>Area records; unbanked.</summary>
    Area,

    /// <summary>Monster records.</summary>
    Monster,

    /// <summary>Item lists.</summary>
    ItemList,

    /// <summary>Treasure lists.</summary>
    TreasureList,

    /// <summary>Effect lists.</summary>
    EffectList,

    /// <summary>Special-triggers records; unbanked.</summary>
    Events,
}

/// <summary>
/// Module resource addresses: kind, bank and id.
/// </summary>
/// <param name="Kind">The resource kind.</param>
/// <param name="Bank">The bank; 0 for the kinds created without one.</param>
/// <param name="Id">The kind-specific id.</param>
public readonly record struct ResourceKey(ResourceKind Kind, int Bank, int Id)
{
    /// <summary>A script resource (bank 0).</summary>
    public static ResourceKey Script(int id) => new(ResourceKind.Script, 0, id);

    /// <summary>A map resource (bank 0).</summary>
    public static ResourceKey Map(int id) => new(ResourceKind.Map, 0, id);

    /// <summary>An area resource (bank 0).</summary>
    public static ResourceKey Area(int id) => new(ResourceKind.Area, 0, id);

    /// <summary>A banked monster resource.</summary>
    public static ResourceKey Monster(int bank, int id) => new(ResourceKind.Monster, bank, id);

    /// <summary>A banked item-list resource.</summary>
    public static ResourceKey ItemList(int bank, int id) => new(ResourceKind.ItemList, bank, id);

    /// <summary>A banked treasure-list resource.</summary>
    public static ResourceKey TreasureList(int bank, int id) => new(ResourceKind.TreasureList, bank, id);

    /// <summary>A banked effect-list resource.</summary>
    public static ResourceKey EffectList(int bank, int id) => new(ResourceKind.EffectList, bank, id);

    /// <summary>Lower-camel kind name.</summary>
    public static string KindName(ResourceKind kind)
    {
        // For a value outside the enum, ToString gives digits, which pass through the lowering
        // unchanged.
        var name = kind.ToString();
        // Only the first character is lowered, e.g. ItemList becomes "itemList" and TreasureList
        // becomes "treasureList".
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>Parse a lower-camel kind name.</summary>
    /// <exception cref="FormatException">The name is not a known kind.</exception>
    public static ResourceKind ParseKind(string name)
    {
        // Parsing is case-insensitive, then the round-trip check accepts only the exact
        // lower-camel spelling. "itemList" passes, but "ItemList", "itemlist" and numeric strings
        // such as "3" do not.
        if (Enum.TryParse<ResourceKind>(name, ignoreCase: true, out var kind)
            && KindName(kind) == name)
        {
            return kind;
        }

        // Reached for any name that fails the parse or the round-trip check.
        throw new FormatException($"unknown resource kind '{name}'");
    }

    /// <summary>The module folder holding a kind's files.</summary>
    /// <exception cref="NotSupportedException">The kind has no module folder.</exception>
    public static string Folder(ResourceKind kind) => kind switch
    {
        ResourceKind.Script => "scripts",
        ResourceKind.Map => "maps",
        ResourceKind.Area => "areas",
        ResourceKind.Events => "events",
        ResourceKind.Monster => "records/monsters",
        ResourceKind.ItemList => "records/itemLists",
        ResourceKind.TreasureList => "records/treasureLists",
        ResourceKind.EffectList => "records/effectLists",
        _ => throw new NotSupportedException($"no module folder for {KindName(kind)} yet [?]"),
    };

    /// <summary>Area and Events paths have no bank segment.</summary>
    private static bool Unbanked(ResourceKind kind) =>
        kind is ResourceKind.Area or ResourceKind.Events;

    /// <summary>Relative path of the key's file with extension <paramref name="ext"/>; unbanked kinds omit the bank segment.</summary>
    public string RelativePath(string ext) =>
        Unbanked(Kind)
            ? $"{Folder(Kind)}/{Id.ToString(CultureInfo.InvariantCulture)}{ext}"
            : $"{Folder(Kind)}/{Bank.ToString(CultureInfo.InvariantCulture)}/{Id.ToString(CultureInfo.InvariantCulture)}{ext}";

    /// <summary>Kind name, bank and id, separated by slashes.</summary>
    public override string ToString() => $"{KindName(Kind)}/{Bank}/{Id}";
}
