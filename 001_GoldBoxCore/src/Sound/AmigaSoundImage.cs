namespace GoldBox.Core.Sound;

/// <summary>
/// The sound data: the music player's image with its relocations, and the effect tables, their
/// relocations, the effect samples and the cues.
/// </summary>
public sealed record AmigaSoundImage(
    byte[] Music,
    int[] MusicRelocs,
    byte[] Effects,
    int EffectsOrigin,
    int[] EffectRelocs,
    byte[] EffectSamples,
    int[] Cues)
{
    /// <summary>Checks that the data is large enough and that the relocations lie inside it.</summary>
    public void Validate()
    {
        // Below this size, the player's fixed offsets could fall outside the data.
        if (Music.Length < MusicSamples)
        {
            throw new FormatException($"Amiga sound: the music data is {Music.Length} bytes, under 0x{MusicSamples:X}");
        }

        // The player rewrites each of these offsets as a big-endian long, so it must be even with
        // all four bytes inside.
        if (MusicRelocs.Any(o => o < 0 || o + 4 > Music.Length || (o & 1) != 0))
        {
            throw new FormatException("Amiga sound: a music relocation lies outside the data");
        }

        // Effect relocations are addresses counted from EffectsOrigin, not offsets.
        if (EffectRelocs.Any(o => o < EffectsOrigin || o + 4 > EffectsOrigin + Effects.Length))
        {
            throw new FormatException("Amiga sound: an effect relocation lies outside the effect tables");
        }
    }

    /// <summary>The least size of the music data.</summary>
    public const int MusicSamples = 0x2C60;
}
