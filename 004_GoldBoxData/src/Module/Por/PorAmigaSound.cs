using GoldBox.Core.Sound;
using GoldBox.Data.Dax;

namespace GoldBox.Data.Module.Por;

/// <summary>
/// The Amiga program's sound driver, found by the shape the players read it in: the music player
/// image is the one large hunk whose relocations all point back into itself, and the effect tables
/// are the hunk whose fifteen sample pointers (at the effect player's table offset) are relocated
/// into a single sample hunk. Null when either is not found exactly once.
/// </summary>
public static class PorAmigaSound
{
    /// <summary>The effect player's sample pointer table and its size (fifteen longs).</summary>
    private const int SamplePointers = 0x6DA, EffectCount = 15;

    /// <summary>The end of the effect player's last table, the sample lengths (eight bytes each).</summary>
    private const int EffectTablesEnd = 0x716 + EffectCount * 8;

    public static AmigaSoundImage? Read(byte[] program)
    {
        IReadOnlyList<AmigaHunk> hunks;
        IReadOnlyList<AmigaReloc> relocs;
        try
        {
            hunks = AmigaHunks.Parse(program);
            relocs = AmigaHunks.Relocations(program);
        }
        catch (Exception e) when (e is FormatException or DaxFormatException or ArgumentOutOfRangeException)
        {
            return null;
        }
        byte[]? Data(int h) => h < hunks.Count && hunks[h].DataOffset is { } at && at + hunks[h].Size <= program.Length
            ? program.AsSpan(at, hunks[h].Size).ToArray() : null;

        // The effect tables: every sample pointer slot relocated, all into the same other hunk.
        var effects = new List<(int Hunk, int Samples)>();
        for (var h = 0; h < hunks.Count; h++)
        {
            if (hunks[h].Size < EffectTablesEnd) continue;
            var targets = Enumerable.Range(0, EffectCount)
                .Select(k => relocs.FirstOrDefault(r => r.Hunk == h && r.Offset == SamplePointers + 4 * k))
                .ToList();
            if (targets.Any(r => r == default) || targets.Select(r => r.Target).Distinct().Count() != 1) continue;
            if (targets[0].Target != h) effects.Add((h, targets[0].Target));
        }
        // The music player: at least MusicSamples bytes, relocated only into itself.
        var music = Enumerable.Range(0, hunks.Count)
            .Where(h => hunks[h].Size >= AmigaSoundImage.MusicSamples && effects.All(e => e.Hunk != h && e.Samples != h)
                        && relocs.Any(r => r.Hunk == h) && relocs.Where(r => r.Hunk == h).All(r => r.Target == h))
            .ToList();
        if (effects.Count != 1 || music.Count != 1) return null;
        var (fx, samples) = effects[0];
        if (Data(music[0]) is not { } musicData || Data(fx) is not { } fxData || Data(samples) is not { } sampleData)
            return null;
        var image = new AmigaSoundImage(
            musicData,
            [.. relocs.Where(r => r.Hunk == music[0]).Select(r => r.Offset).Order()],
            fxData,
            0,
            [.. relocs.Where(r => r.Hunk == fx && r.Target == samples).Select(r => r.Offset).Order()],
            sampleData,
            // No cue table is found in the program, so no cue is tied to an effect.
            []);
        try { image.Validate(); }
        catch (FormatException) { return null; }
        return image;
    }
}
