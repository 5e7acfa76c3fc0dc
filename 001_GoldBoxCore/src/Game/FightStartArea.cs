using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;

namespace GoldBox.Core.Game;

/// <summary>
/// The exploration state a fight starts from: the party's position and facing, the area map, the view,
/// the wilderness coordinates and the ecl block (negative for the one last loaded).
/// </summary>
public sealed class FightStartArea
{
    /// <summary>
    /// The party's square also anchors the wall checks during placement, offset by each team's
    /// starting square.
    /// </summary>
    public int PartyX { get; init; }
    public int PartyY { get; init; }
    public int PartyFacing { get; init; }

    /// <summary>The area map, needed where the fight starts in the 3D view.</summary>
    public AreaMap? Map { get; init; }

    /// <summary>The view the fight starts from; 1 is the 3D view.</summary>
    public int ViewMode { get; init; } = 1;

    /// <summary>
    /// In a duel, fallen creatures leave no body on the arena.
    /// </summary>
    public bool Duel { get; init; }
    public int WildX { get; init; }
    public int WildY { get; init; }
    public int EclBlock { get; init; } = -1;
    /// <summary>
    /// Passed only to the wilderness builder.
    /// </summary>
    public bool YarashDone { get; init; }
}
