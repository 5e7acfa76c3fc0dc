namespace GoldBox.Core.Game;

/// <summary>
/// The Amiga boot slideshow: each page is faded in over sixteen two-frame
/// steps, held for about five seconds and faded out; a key ends it, then
/// the screen fades out over three seconds.
/// </summary>
public sealed class AmigaIntroSequence
{
    /// <summary>A frame, about 1/49.92 s.</summary>
    public static readonly TimeSpan Frame = TimeSpan.FromSeconds(0.020031887044866);

    /// <summary>The gap before the slide.</summary>
    public static readonly TimeSpan GapTime = Frame * 20.25;

    /// <summary>The held wait.</summary>
    public static readonly TimeSpan HoldTime = Frame * 250.25;

    /// <summary>Each two-frame fade step.</summary>
    public static readonly TimeSpan FadeStepTime = Frame * 2;

    /// <summary>Setting the next graphic before its fade-in.</summary>
    public static readonly TimeSpan SetupTime = Frame * 2;

    /// <summary>The title picture's own setup time.</summary>
    public static readonly TimeSpan TitleSetupTime = Frame * 3;

    /// <summary>The gap's passes.</summary>
    public const int GapPasses = 81;

    /// <summary>The hold's passes.</summary>
    public const int HoldPasses = 1001;

    /// <summary>The passes of a fade step.</summary>
    public const int FadeStepPasses = 9;

    /// <summary>The sixteen divisor values the fade cycles through.</summary>
    public const int FadeSteps = 16;

    /// <summary>The wait's passes per frame.</summary>
    public const double WaitPassesPerFrame = 4.0;

    /// <summary>A page's fade-in begins: the gap, then the page's setup.</summary>
    public static TimeSpan FadeInStart => GapTime + SetupTime;

    /// <summary>The title's own fade-in.</summary>
    public static TimeSpan TitleFadeInStart => GapTime + TitleSetupTime;

    /// <summary>A whole fade, in or out.</summary>
    private static TimeSpan FadeTime => FadeStepTime * FadeSteps;

    /// <summary>One page from its gap to the end of its fade-out.</summary>
    public static TimeSpan PageTime => FadeInStart + FadeTime + HoldTime + FadeTime;

    /// <summary>The closing fade once the sequence ends.</summary>
    public static readonly TimeSpan ClosingTime = TimeSpan.FromSeconds(3);

    /// <summary>The page showing.</summary>
    public int Page { get; private set; }

    /// <summary>The current divisor (16..1, 1 once fully faded in).</summary>
    public int Divisor { get; private set; } = FadeSteps;

    /// <summary>The phase at the last advance.</summary>
    public AmigaIntroPhase Phase { get; private set; }

    /// <summary>A sequence of the given number of pages; none makes it done at once.</summary>
    public AmigaIntroSequence(int pages)
    {
        // A negative count throws. Zero is allowed and leaves the sequence done.
        ArgumentOutOfRangeException.ThrowIfLessThan(pages, 0);
        _pages = pages;
        Phase = pages == 0 ? AmigaIntroPhase.Done : AmigaIntroPhase.Gap;
    }

    private readonly int _pages;

    private TimeSpan? _start;
    private TimeSpan? _keyAt;

    /// <summary>A key press, which ends the sequence once the page's cycle allows.</summary>
    /// <param name="now">The elapsed time.</param>
    public void Key(TimeSpan now)
    {
        // Brings the phase up to now, so a key during the closing fade or after it is ignored.
        Advance(now);
        if (Phase is AmigaIntroPhase.Done or AmigaIntroPhase.Closing) return;
        // Only the first key is kept, as a time from the start. _start is set by the Advance
        // above, because a sequence with pages is not done before its clock starts.
        _keyAt ??= now - _start!.Value;
        // Advances again so that the key's effect shows at once.
        Advance(now);
    }

    /// <summary>Moves the sequence to the given time; the first call starts its clock.</summary>
    /// <param name="now">The elapsed time</param>
    public void Advance(TimeSpan now)
    {
        if (_pages == 0) return;
        _start ??= now;
        TimeSpan elapsed = now - _start.Value;
        // Every page but the title runs its full cycle. The title stops at the end of its hold,
        // and the closing fade replaces its fade-out. For 3 pages: 2 × 336.5 + 23.25 + 32 + 250.25
        // = 978.5 frames, about 19.60 s.
        TimeSpan totalEnd = PageTime * (_pages - 1) + TitleFadeInStart + FadeTime + HoldTime;
        // A key can only bring the end forward.
        if (_keyAt is { } key && SeenAt(key) < totalEnd)
        {
            totalEnd = SeenAt(key);
        }
        if (elapsed >= totalEnd)
        {
            Phase = elapsed >= totalEnd + ClosingTime ? AmigaIntroPhase.Done : AmigaIntroPhase.Closing;
            // Divisor 16 takes every 4-bit component, 0..15, to 0.
            Divisor = FadeSteps;
            return;
        }

        // The last page is the title, with its own setup time.
        int page = (int)Math.Min(_pages - 1, elapsed.Ticks / PageTime.Ticks);
        // Measured from the start of the page chosen above. The clamp keeps any later time on the
        // title.
        TimeSpan inPage = elapsed - PageTime * page;
        Page = page;
        (Phase, Divisor) = Locate(inPage, FadeStartOf(page));
    }

    /// <summary>The page's fade-in start; the title's is later by its own setup.</summary>
    private TimeSpan FadeStartOf(long page) => page == _pages - 1 ? TitleFadeInStart : FadeInStart;

    /// <summary>The phase and divisor within a page, one divisor step per <see cref="FadeStepTime"/>.</summary>
    private static (AmigaIntroPhase Phase, int Divisor) Locate(TimeSpan inPage, TimeSpan fadeIn)
    {
        if (inPage < GapTime) return (AmigaIntroPhase.Gap, FadeSteps);
        if (inPage < fadeIn) return (AmigaIntroPhase.Setup, FadeSteps);
        if (inPage < fadeIn + FadeTime)
        {
            // The divisor steps 16, 15, …, 1 over the 32 frames, one step every two frames.
            return (AmigaIntroPhase.FadeIn, FadeSteps - (int)((inPage - fadeIn).Ticks / FadeStepTime.Ticks));
        }
        if (inPage < fadeIn + FadeTime + HoldTime) return (AmigaIntroPhase.Hold, 1);
        // Counts back up from 1 to 16. After the last step the next page's gap begins.
        return (AmigaIntroPhase.FadeOut, 1 + (int)((inPage - fadeIn - FadeTime - HoldTime).Ticks / FadeStepTime.Ticks));
    }

    /// <summary>When a key pressed at the given time takes effect: at once in a
    /// gap or a hold, after the fade-in during a setup or a fade-in, otherwise
    /// at the end of the page.</summary>
    private TimeSpan SeenAt(TimeSpan k)
    {
        long page = Math.Min(_pages - 1, k.Ticks / PageTime.Ticks);
        TimeSpan inPage = k - PageTime * page;
        TimeSpan fadeIn = FadeStartOf(page);
        // A key 1 s into the first page falls in its fade-in (22.25 to 54.25 frames, about 0.446
        // to 1.087 s). It takes effect at about 1.087 s, once the page is fully faded in.
        return Locate(inPage, fadeIn).Phase switch
        {
            AmigaIntroPhase.Gap or AmigaIntroPhase.Hold => k,
            AmigaIntroPhase.FadeIn or AmigaIntroPhase.Setup => PageTime * page + fadeIn + FadeTime,
            _ => PageTime * page + PageTime,
        };
    }

    /// <summary>Divides one 4-bit colour component by the divisor.</summary>
    public static int Faded(int component, int divisor) => component / divisor;

    /// <summary>A divided 16-colour palette.</summary>
    public static byte[] FadedRgb(byte[] rgb, int divisor)
    {
        byte[] result = new byte[rgb.Length];
        for (int i = 0; i < rgb.Length; i++)
        {
            // Scales 0..255 down to a 4-bit component and back. For example, 255 at divisor 4
            // gives 15 / 4 = 3, then 51.
            result[i] = (byte)(Faded(rgb[i] / 17, divisor) * 17);
        }
        return result;
    }
}
