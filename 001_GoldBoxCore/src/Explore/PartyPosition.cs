using GoldBox.Core.Doors;

namespace GoldBox.Core.Explore;

/// <summary>
/// Where the party is on the current wilderness map, and which way it is
/// facing. Squares run from 0 to 15 and wrap at the map edges.
/// </summary>
public sealed class PartyPosition
{
    public int X { get; private set; }
    public int Y { get; private set; }
    public int Facing { get; private set; }

    private static int Check(int v, string name) =>
        v is >= 0 and < 16 ? v : throw new ArgumentOutOfRangeException(name, v, "squares are 0..15");

    public void TurnLeft()  => Facing = Explore.Facing.Left(Facing);
    public void TurnRight() => Facing = Explore.Facing.Right(Facing);
    public void TurnAround() => Facing = Explore.Facing.Back(Facing);

    /// <summary>The barrier in the square the party is facing.</summary>
    public DoorBarrier Ahead(AreaMap map) => map.Passage(X, Y, Facing);

    /// <summary>
    /// One step forward. A passable barrier moves the party; an empty barrier
    /// blocks it; any other barrier is reported as a door and leaves the party
    /// where it is.
    /// </summary>
    public StepResult StepForward(AreaMap map)
    {
        var into = map.Passage(X, Y, Facing);
        var nx = X + Explore.Facing.DeltaX(Facing);
        var ny = Y + Explore.Facing.DeltaY(Facing);
        // LeftMap is only true when something lies ahead and the next square fails AreaMap.InMap;
        // a Door result carries it too, though the party stays put.
        var leftMap = into != default && !AreaMap.InMap(nx, ny);
        // The default barrier value means there is no way through, so the party is blocked.
        if (into == default)
            return new StepResult(StepOutcome.Blocked, into, false);
        if (into == DoorBarrier.Passable)
        {
            // Wrap turns -1 into 15 and 16 into 0, so stepping from X 0 with DeltaX -1 lands on
            // 15.
            X = Wrap(nx);
            Y = Wrap(ny);
            return new StepResult(StepOutcome.Moved, into, leftMap);
        }
        return new StepResult(StepOutcome.Door, into, leftMap);
    }

    /// <summary>
    /// Moves one square in the facing direction whatever lies there, wrapping
    /// at the map edges.
    /// </summary>
    public void StepThrough()
    {
        // Never looks at the map, so no barrier stops this step.
        X = Wrap(X + Explore.Facing.DeltaX(Facing));
        Y = Wrap(Y + Explore.Facing.DeltaY(Facing));
    }

    /// <summary>
    /// Keeps a square on the map: below 0 becomes 15, above 15 becomes 0.
    /// </summary>
    private static int Wrap(int v) => v < 0 ? 15 : v > 15 ? 0 : v;

    public override string ToString() => $"{X},{Y} {Explore.Facing.Letter(Facing)}";
}
