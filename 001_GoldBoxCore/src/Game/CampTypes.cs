using System.Runtime.CompilerServices;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>The magic a camp can do (<see cref="CampSpells.Refusal"/>).</summary>
public enum CampActivity { Cast, Memorise, Scribe }

/// <summary>Why the camp will not do it.</summary>
public enum CampRefusal { None, NoMagicHere, NoCondition, InCombat, WrongClass }

/// <summary>One row of a camp spell list: the spell, whether it waits (to be memorised or
/// scribed), the scroll it is on, and the level heading shown above it.</summary>
public sealed record CampSpellRow(int Spell, bool Pending, byte[]? Scroll, int? HeadingLevel);

/// <summary>
/// The camp's game settings: the speed (0 fastest to 9 slowest, kept in the memory's
/// <see cref="EclMemory.GameSpeed"/>, which the save carries) and the monster-picture and
/// portrait switches, which start on.
/// </summary>
public static class CampSettings
{
    private sealed class Pictures
    {
        public bool Monsters = true;
        public bool Portraits = true;
    }

    private static readonly ConditionalWeakTable<EclMemory, Pictures> Switches = new();

    private static Pictures Of(EclMemory memory) => Switches.GetValue(memory, _ => new Pictures());

    public static bool Portraits(EclMemory memory) => Of(memory).Portraits;

    public static bool MonsterPictures(EclMemory memory) => Of(memory).Monsters;

    public static int Speed(EclMemory memory) => memory.GameSpeed;

    /// <summary>One step faster, not below 0.</summary>
    public static void Faster(EclMemory memory)
    {
        if (memory.GameSpeed > 0) memory.GameSpeed--;
    }

    /// <summary>One step slower, not above 9.</summary>
    public static void Slower(EclMemory memory)
    {
        if (memory.GameSpeed < 9) memory.GameSpeed++;
    }

    public static void ToggleMonsters(EclMemory memory) => Of(memory).Monsters = !Of(memory).Monsters;

    public static void TogglePortraits(EclMemory memory) => Of(memory).Portraits = !Of(memory).Portraits;
}
