using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GoldBox.Client;

/// <summary>
/// One palette for the whole screen: entries 0-15 are the EGA colours, and
/// each DISTINCT 16-colour palette the screens paint gets a run of its own,
/// in order of first use (<see cref="Base"/>). An EGA palette paints at run 0.
/// Runs persist for the life of the palette.
/// </summary>
public sealed class ScreenPalette
{
    public const int Size = 256;
    public const int RunLength = 16;

    private readonly Color[] _colours = new Color[Size];
    private readonly Dictionary<string, int> _runs = new(StringComparer.Ordinal);
    private readonly object _sync = new();
    /// <summary>
    /// Indices 0-15 are the EGA block, so the first claimed run starts at 16.
    /// </summary>
    private int _next = RunLength;

    public ScreenPalette()
    {
        FrameTexture.Ega.CopyTo(_colours, 0);

        // Every run not yet claimed repeats the EGA colours.
        for (int i = RunLength; i < Size; i++)
        {
            // i & 15 is i mod 16, so index 37 shows EGA colour 5.
            _colours[i] = FrameTexture.Ega[i & 15];
        }
    }

    /// <summary>The palette to load as the 256x1 texture: one colour per index.</summary>
    public IReadOnlyList<Color> Colours => _colours;

    /// <summary>The run a 16-colour palette (RGB triplets) paints at.</summary>
    public int Base(byte[] rgb)
    {
        if (rgb.Length < RunLength * 3)
        {
            throw new ArgumentException("a palette of 16 RGB triplets expected", nameof(rgb));
        }

        lock (_sync)
        {
            // Only the first 48 bytes form the key, so extra trailing bytes neither count nor
            // split runs.
            var key = Convert.ToHexString(rgb, 0, RunLength * 3);

            // An EGA palette is the shared 16-colour block: a run of its own
            // would only duplicate it.
            if (IsEga(rgb))
            {
                return 0;
            }

            if (_runs.TryGetValue(key, out var base_))
            {
                return base_;
            }

            // 256 / 16 gives 16 runs, and run 0 is kept for EGA, so the 16th distinct palette
            // fails here. Reserve draws from the same runs.
            if (_next + RunLength > Size)
            {
                throw new InvalidOperationException("screen palette full: more than 15 distinct 16-colour palettes");
            }

            // Runs go out in order of first use: 16, 32, 48 and so on.
            base_ = _next;
            _next += RunLength;

            for (int i = 0; i < RunLength; i++)
            {
                _colours[base_ + i] = new Color(rgb[3 * i], rgb[3 * i + 1], rgb[3 * i + 2]);
            }

            _runs[key] = base_;
            return base_;
        }
    }

    /// <summary>
    /// Claim a palette run NOW under a stable name; the colours arrive later
    /// (EGA until then).
    /// </summary>
    public int Reserve(string name)
    {
        lock (_sync)
        {
            // The prefix keeps names apart from the hex keys, which never hold a colon.
            var key = "reserved:" + name;
            if (_runs.TryGetValue(key, out var existing))
            {
                return existing;
            }

            if (_next + RunLength > Size)
            {
                throw new InvalidOperationException("screen palette full: more than 15 distinct 16-colour palettes");
            }

            var run = _next;
            _next += RunLength;
            _runs[key] = run;
            return run;
        }
    }

    /// <summary>Paint a reserved run.</summary>
    public void SetRun(int first, byte[] rgb)
    {
        if (rgb.Length < RunLength * 3)
        {
            throw new ArgumentException("a palette of 16 RGB triplets expected", nameof(rgb));
        }

        lock (_sync)
        {
            // Only a run claimed by Reserve may be repainted; runs given out by Base stay fixed.
            if (!_runs.Any(kv => kv.Value == first && kv.Key.StartsWith("reserved:", StringComparison.Ordinal)))
            {
                throw new ArgumentException("not a reserved run", nameof(first));
            }

            for (int i = 0; i < RunLength; i++)
            {
                _colours[first + i] = new Color(rgb[3 * i], rgb[3 * i + 1], rgb[3 * i + 2]);
            }
        }
    }

    private static bool IsEga(byte[] rgb)
    {
        for (int i = 0; i < RunLength; i++)
        {
            if (FrameTexture.Ega[i] != new Color(rgb[3 * i], rgb[3 * i + 1], rgb[3 * i + 2]))
            {
                return false;
            }
        }

        return true;
    }
}
