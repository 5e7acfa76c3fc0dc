using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Games;

namespace GoldBox.Data.Por;

/// <summary>The fight mechanic layers the dungeon host composes from. Kit runs
/// the combat module with Pool's own turn loop, tactical floor, initiative and
/// start area.</summary>
public static class PorFight
{
    /// <summary>
    /// Null when the game has either no program or no item types.
    /// </summary>
    public static FightKit? Kit(IGameContent content)
    {
        var program = content.Program();
        if (program is null) return null;
        var items = content.ItemTypes();
        return items is null
            ? null
            : program.FightKit(items);
    }

    public static FightKit? Kit(PorProgram program, BaseItemTable items) =>
        PorProgramData.FromProgram(program).FightKit(items);

    /// <summary>The fight start area around the CURRENT party: its position,
    /// view mode, the loaded area map from <paramref name="planes"/> (when it
    /// holds at least 1024 bytes), the wilderness coordinates and the
    /// post-battle flag. <paramref name="noWrapOffMap"/> decides per ECL block
    /// whether the map scrolls bounded; by default blocks 0 and 10 do.</summary>
    public static FightStartArea? Area(EclMemory memory, byte[]? planes, int eclBlock,
        bool duel = false, System.Func<int, bool>? noWrapOffMap = null)
    {
        var p = memory.Position;
        // Only the first 1024 bytes of planes are used; anything shorter gives no map. Without
        // noWrapOffMap, only blocks 0 and 10 scroll bounded.
        return new FightStartArea
        {
            ViewMode = memory.ViewMode,
            PartyX = p.X, PartyY = p.Y, PartyFacing = p.Facing,
            Map = planes is { Length: >= 1024 }
                ? new AreaMap(planes.AsSpan(0, 1024)) { Bounded = (noWrapOffMap ?? (s => s is 0 or 10))(eclBlock) }
                : null,
            EclBlock = eclBlock, Duel = duel,
            WildX = memory.Read(0x49C3) & 0xff, WildY = memory.Read(0x49C4) & 0xff, // wilderness coords
            YarashDone = (memory.Read(0x4AB3) & 0xff) == 0xff, // Yarash post-battle flag
        };
    }
}
