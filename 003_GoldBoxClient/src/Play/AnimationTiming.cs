using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// A DelayRequest's duration scales with the speed, and an Instant hold of
/// zero skips the request entirely — the wait and the frame both go.
public static class AnimationTiming
{
    /// <summary>
    /// Original and any unlisted value fall to 1.0.
    /// </summary>
    public static double Multiplier(AnimationSpeed s) => s switch
    {
        AnimationSpeed.Slowest => 3.0,
        AnimationSpeed.Slower => 2.0,
        AnimationSpeed.Faster => 0.5,
        AnimationSpeed.Fastest => 0.25,
        AnimationSpeed.Instant => 0.0,
        _ => 1.0
    };

    /// One update of the combat clock — what a zero-length animation delay is
    /// scaled from when slowed.
    public static readonly TimeSpan OneUpdate = TimeSpan.FromTicks(166_666);

    /// <summary>
    /// Only animation delays are touched and Original passes everything through. A null return
    /// drops the request, so neither the wait nor its frame happens.
    /// </summary>
    public static PlayerRequest? Apply(PlayerRequest request, AnimationSpeed s)
    {
        if (request is not DelayRequest { Animation: true } d || s == AnimationSpeed.Original) return request;
        var m = Multiplier(s);
        // Instant is the only speed with a zero multiplier.
        if (m == 0) return null;
        // A zero duration stays as it is when sped up; when slowed it becomes
        // one update times the multiplier.
        if (d.Duration == TimeSpan.Zero) return m > 1 ? d with { Duration = OneUpdate * m } : d;
        // Fastest turns a 400 ms delay into 100 ms; Slowest turns it into 1200 ms.
        return d with { Duration = d.Duration * m };
    }

    /// A hard-coded hold's centiseconds under the multiplier — Original keeps them,
    /// Instant takes the Fastest multiplier.
    public static double LoopHold(long centiseconds, AnimationSpeed s)
        => s == AnimationSpeed.Original
            ? centiseconds : centiseconds * Multiplier(s == AnimationSpeed.Instant ? AnimationSpeed.Fastest : s);

    /// Speed-menu choice word → value.
    public static AnimationSpeed? Parse(string? word) => word?.Trim().ToLowerInvariant() switch
    {
        "slowest" => AnimationSpeed.Slowest,
        "slower" => AnimationSpeed.Slower,
        "original" => AnimationSpeed.Original,
        "faster" => AnimationSpeed.Faster,
        "fastest" => AnimationSpeed.Fastest,
        "instant" => AnimationSpeed.Instant,
        _ => null
    };

    /// <summary>
    /// The lower-case name is what Parse reads back, so Word and Parse round-trip.
    /// </summary>
    public static string Word(AnimationSpeed s) => s.ToString().ToLowerInvariant();
    public static string Label(AnimationSpeed s) => s.ToString().ToUpperInvariant();
}
