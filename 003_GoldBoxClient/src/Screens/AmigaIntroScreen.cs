using System.Diagnostics;
using GoldBox.Client.Input;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Por;

namespace GoldBox.Client.Screens;

/// <summary>
/// The Amiga introduction: its pages faded in, held and faded out as
/// <see cref="AmigaIntroSequence"/> times them, the last one being the title. A key, button or
/// click ends it after the closing fade; the menu beneath then shows.
/// </summary>
public sealed class AmigaIntroScreen : IScreen
{
    private readonly IReadOnlyList<PorArtImage> _pages;
    private readonly ScreenPalette _palette;
    private readonly IScreenHost _host;
    private readonly AmigaIntroSequence _sequence;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>The palette run the fade repaints: every page is drawn on it.</summary>
    private readonly int _run;
    private bool _done;

    public AmigaIntroScreen(IReadOnlyList<PorArtImage> pages, ScreenPalette palette, IScreenHost host)
    {
        _pages = pages;
        _palette = palette;
        _host = host;
        _sequence = new AmigaIntroSequence(pages.Count);
        _run = palette.Reserve("amiga-intro");
    }

    /// <summary>Called once when the introduction is over.</summary>
    public Action? Done { get; init; }

    /// <summary>Where the sequence stands.</summary>
    public AmigaIntroPhase Phase => _sequence.Phase;

    /// <summary>A click is a key.</summary>
    public GameAction? MapClick(ScreenClick click)
    {
        _sequence.Key(_clock.Elapsed);
        Leave();
        return null;
    }

    public void Update(ActionInput input)
    {
        var now = _clock.Elapsed;
        if (input.NewInput.HasValue || input.Clicks.Count > 0) _sequence.Key(now);
        else _sequence.Advance(now);
        Leave();
    }

    private void Leave()
    {
        if (_sequence.Phase != AmigaIntroPhase.Done || _done) return;
        _done = true;
        _host.Pop();
        Done?.Invoke();
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        if (_pages.Count == 0 || _sequence.Phase == AmigaIntroPhase.Done) { f.Clear(0); return; }
        var page = _pages[Math.Clamp(_sequence.Page, 0, _pages.Count - 1)];
        // The page's colours divided down for the fade; divisor 16 is black.
        _palette.SetRun(_run, AmigaIntroSequence.FadedRgb(page.PaletteRgb[..(ScreenPalette.RunLength * 3)], _sequence.Divisor));
        TitleScreen.Paint(f, page, _run);
    }
}
