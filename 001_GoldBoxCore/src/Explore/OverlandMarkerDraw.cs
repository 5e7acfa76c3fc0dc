namespace GoldBox.Core.Explore;

/// <summary>One overland marker draw: the square, the animation
/// frame, and the facing.</summary>
public sealed record OverlandMarkerDraw((int, int) Square, int Frame, byte Facing);
