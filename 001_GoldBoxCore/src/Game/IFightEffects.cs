using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The fight's link to the effect runtime: triggers, removed effects, and the terrain a creature stands on.
/// </summary>
public interface IFightEffects
{
    void Trigger(int trigger, EclCharacter c, FightState fight);
    void Removed(EclCharacter c, byte[] effect);

    /// <summary>Called when a creature has moved onto new terrain.</summary>
    public void Terrain(EclCharacter c, FightState fight)
    {
    }
}

public sealed class NoFightEffects : IFightEffects
{
    /// <summary>
    /// A shared instance, since every member does nothing.
    /// </summary>
    public static readonly NoFightEffects Instance = new();

    public void Trigger(int trigger, EclCharacter c, FightState fight)
    {
    }

    public void Removed(EclCharacter c, byte[] effect)
    {
    }
}
