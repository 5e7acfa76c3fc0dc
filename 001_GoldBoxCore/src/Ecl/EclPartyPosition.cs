namespace GoldBox.Core.Ecl;

/// <summary>
/// One player's position as scripts record it in memory: the coordinates,
/// the facing, the wall straight ahead and the event byte.
/// </summary>
public sealed class EclPartyPosition
{
    /// <summary>
    /// Stored as bytes, so each coordinate ranges from 0 to 255.
    /// </summary>
    public byte X { get; set; }
    public byte Y { get; set; }
    /// <summary>Facing: 0 north, 1 east, 2 south, 3 west.</summary>
    public byte Facing { get; set; }
    /// <summary>Wall straight ahead: 0 open, 1 wall, 2 door.</summary>
    public byte WallAhead { get; set; }
    public byte EventByte { get; set; }
}
