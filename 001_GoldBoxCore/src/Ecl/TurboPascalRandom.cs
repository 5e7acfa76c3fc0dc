namespace GoldBox.Core.Ecl;

/// <summary>
/// A linear congruential generator in the Turbo Pascal manner: every draw replaces the seed
/// with <c>seed * 134775813 + 1</c> and takes its result from the new seed's high word.
/// </summary>
public sealed class TurboPascalRandom
{
    public const uint Multiplier = 134_775_813;

    public TurboPascalRandom(uint seed)
    {
        Seed = seed;
    }

    public uint Seed { set; get; }

    public long Draws { private set; get; }

    public uint NextSeed()
    {
        // Relies on uint arithmetic wrapping modulo 2^32.
        Seed = Seed * Multiplier + 1;
        Draws++;
        return Seed;
    }

    /// <summary>
    /// Uses the high word of the new seed modulo n. For example, seed 0 becomes 1, whose high word
    /// is 0, so Next(6) is 0. When n is 0 it returns 0 without advancing Seed or Draws.
    /// </summary>
    public ushort Next(ushort n) => n == 0 ? (ushort)0 : (ushort)((NextSeed() >> 16) % n);

    public void Skip(int count)
    {
        for (var i = 0; i < count; i++)
        {
            NextSeed();
        }
    }

    /// <summary>
    /// Steps from one seed until it reaches another, or <c>null</c> when it does not inside
    /// <c>limit</c> steps.
    /// </summary>
    public static long? StepsBetween(uint from, uint to, long limit = 1_000_000)
    {
        var seed = from;
        // Uses <= so that a seed exactly limit steps away is still found. When from equals to, the
        // result is 0.
        for (long i = 0; i <= limit; i++)
        {
            if (seed == to)
            {
                return i;
            }

            seed = seed * Multiplier + 1;
        }

        return null;
    }
}
