namespace GoldBox.Core.Doors;

/// <summary>
/// The two bits a face keeps in the barrier plane. 0 is the wall itself (and what a sealed door
/// becomes), 1 the face a party walks through (an opened door writes it); a face with no wall is
/// passable whatever its bits hold.
/// </summary>
public enum DoorBarrier : byte
{
    /// <summary>A wall with nothing to open: the party bumps.</summary>
    Impassable = 0,

    /// <summary>No barrier: an open door, or no wall at all.</summary>
    Passable = 1,

    /// <summary>A locked door: the prompt offers its choices.</summary>
    Closed = 2,

    /// <summary>A barred door: only force moves it.</summary>
    Barred = 3,
}
