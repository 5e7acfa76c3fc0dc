using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// Mutable state of a running encounter: what's standing in front of the party and what the defeated left behind.
/// </summary>
/// <remarks>
/// Everything the game module keeps between one player action and the next.
/// </remarks>
public sealed class EncounterState
{
    /// <summary>Most monsters in one encounter.</summary>
    public const int MaxMonsters = 63;

    /// <summary>First icon slot used for monsters.</summary>
    public const int FirstMonsterIconSlot = 8;

    /// <summary>Sprite shown for the encounter.</summary>
    public byte Sprite { get; set; }

    /// <summary>Picture shown for the encounter.</summary>
    public byte Picture { get; set; }

    /// <summary>Number of monsters in the encounter.</summary>
    public int MonsterCount { get; set; }

    /// <summary>Whether the encounter's monsters were loaded.</summary>
    public bool MonstersLoaded { get; set; }

    /// <summary>Whether the encounter is a duel.</summary>
    public bool Duel { get; set; }

    /// <summary>The item last thrown.</summary>
    public byte[] LastThrownItem { get; set; }

    /// <summary>Whether the encounter sprite is shown.</summary>
    public bool SpriteShown { get; set; }

    /// <summary>Whether the encounter menu is up.</summary>
    public bool InEncounterMenu { get; set; }

    /// <summary>Resets the monsters, icon slots and treasure for a new encounter.</summary>
    public void Clear()
    {
        // Only the count, load flag, icon slot and treasure reset here. Monsters, NotParty,
        // Sprite, Picture, Duel and LastThrownItem keep their values.
        MonsterCount = 0;
        MonstersLoaded = false;
        // Slots below FirstMonsterIconSlot are never handed to monsters, so numbering starts again
        // at 8.
        IconSlot = FirstMonsterIconSlot;
        // Money is get-only, so its seven entries are zeroed in the same array rather than
        // replaced.
        Array.Clear(Money);
        TreasureItems.Clear();
    }

    /// <summary>
    /// Next free icon slot.
    /// </summary>
    public int IconSlot { get; set; } = FirstMonsterIconSlot;

    /// <summary>The encounter's monsters.</summary>
    public List<EclCharacter> Monsters { get; } = new();

    /// <summary>
    /// Characters not counted as party members, compared by reference.
    /// </summary>
    public HashSet<EclCharacter> NotParty { get; } = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// The encounter treasure's money, seven kinds.
    /// </summary>
    public uint[] Money { get; } = new uint[7];

    /// <summary>The encounter treasure's item records.</summary>
    public List<byte[]> TreasureItems { get; } = new();
}
