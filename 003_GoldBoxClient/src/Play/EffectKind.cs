namespace GoldBox.Client.Play;

/// <summary>Whether an effect on a creature helps it, harms it or neither (the colour of its line).</summary>
public enum EffectKind
{
    Good,
    Bad,
    Neutral,
}
