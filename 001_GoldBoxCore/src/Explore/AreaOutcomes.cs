using GoldBox.Core.Doors;

namespace GoldBox.Core.Explore;

/// <summary>What the party loop asks of the area's screen: the bump,
/// the camp and spell menus, the door prompt, a message and the view
/// command.</summary>
public interface IAreaUi
{
    /// <summary>The party walked into something it cannot pass.</summary>
    void Bump();

    /// <summary>The camp menu; true when the party rested.</summary>
    bool Camp();

    /// <summary>The cast menu.</summary>
    void Cast();

    /// <summary>The door prompt: one of <paramref name="choices"/>, or
    /// null for EXIT.</summary>
    DoorAction? ChooseDoorAction(DoorBarrier barrier, IReadOnlyList<DoorAction> choices);

    /// <summary>A line on the message row.</summary>
    void Message(AreaMessage message);

    /// <summary>The view command.</summary>
    void View();
}

/// <summary>Fetches an area map block by disk and id.</summary>
public interface IAreaMapSource
{
    /// <summary>The map, or null when the block is missing.</summary>
    AreaMap? LoadMap(int disk, int id);
}

/// <summary>The lines the party loop puts on the message row.</summary>
public enum AreaMessage
{
    /// <summary>The area map command on a square that forbids it.</summary>
    NoAreaMapHere,

    /// <summary>An overland step into a river without the raft.</summary>
    RiverBlocks,
}

/// <summary>What one step forward did.</summary>
public enum StepOutcome
{
    /// <summary>A wall: the party stays.</summary>
    Blocked,

    /// <summary>The party moved one square.</summary>
    Moved,

    /// <summary>A door stands ahead: the party stays until it opens.</summary>
    Door,
}

/// <summary>What one overland step did.</summary>
public enum OverlandStep
{
    /// <summary>A river and no raft: the party stays.</summary>
    River,

    /// <summary>An impassable tile: the party stays.</summary>
    Blocked,

    /// <summary>The party moved and the clock ran on.</summary>
    Moved,
}

/// <summary>The DOS display the overland tiles are stored for: the
/// byte codes of DS:4A1E.</summary>
public enum DosVideoMode : byte
{
    /// <summary>Two bits a pixel, four pixels a byte.</summary>
    Cga = 0,

    /// <summary>Four planes, one byte each per eight pixels.</summary>
    Ega = 1,

    /// <summary>Four bits a pixel, two pixels a byte.</summary>
    Tandy = 2,
}
