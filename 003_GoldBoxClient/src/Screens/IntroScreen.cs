using System.Diagnostics;
using GoldBox.Client.Input;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Por;

namespace GoldBox.Client.Screens;

/// <summary>
/// The introduction before the party menu: the logo picture, the title picture with its flashes,
/// and the credits page of program texts, as the game's <see cref="Intro"/> times them. A key,
/// button or click ends it; the menu beneath then shows.
/// </summary>
public sealed class IntroScreen : IScreen
{
    private readonly PorArtImage? _logo, _title;
    private readonly int _logoBase, _titleBase;
    private readonly TextFont _font;
    private readonly Func<int, string?> _text;
    private readonly IScreenHost _host;
    private readonly Intro _intro;
    private readonly bool _credits;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private bool _done;

    /// <param name="logo">The logo picture, or null to leave it out.</param>
    /// <param name="logoBase">The palette run the logo's colours sit on.</param>
    /// <param name="title">The title picture, or null to leave it out.</param>
    /// <param name="titleBase">The palette run the title's colours sit on.</param>
    /// <param name="text">The introduction's program text by number (the credit lines), null where there is none.</param>
    public IntroScreen(PorArtImage? logo, int logoBase, PorArtImage? title, int titleBase, TextFont font,
        Func<int, string?> text, IScreenHost host)
    {
        _logo = logo; _logoBase = logoBase;
        _title = title; _titleBase = titleBase;
        _font = font; _text = text; _host = host;
        // The credits page is shown only when the program carries its texts.
        _credits = Enumerable.Range(0, Intro.CreditTexts).Any(n => text(n) is not null);
        _intro = new Intro(logo is not null, title is not null, title is not null, _credits, Random.Shared.Next);
    }

    /// <summary>Neither a logo nor any introduction text: nothing worth showing before the menu.</summary>
    public bool Empty => _logo is null && !_credits;

    /// <summary>Where the introduction stands.</summary>
    public IntroStep Step => _intro.Step;

    /// <summary>A click is a key: it ends the introduction as a key does.</summary>
    public GameAction? MapClick(ScreenClick click)
    {
        _intro.Key(_clock.Elapsed);
        Leave();
        return null;
    }

    public void Update(ActionInput input)
    {
        var now = _clock.Elapsed;
        if (input.NewInput.HasValue || input.Clicks.Count > 0) _intro.Key(now);
        else _intro.Advance(now);
        Leave();
    }

    /// <summary>Once the introduction is over the menu beneath it shows; popped only once.</summary>
    private void Leave()
    {
        if (_intro.Step != IntroStep.Done || _done) return;
        _done = true;
        _host.Pop();
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        switch (_intro.Step)
        {
            case IntroStep.Logo when _logo is not null:
                TitleScreen.Paint(f, _logo, _logoBase);
                break;
            case IntroStep.Title when _title is not null:
                TitleScreen.Paint(f, _title, _titleBase);
                // A flash repaints the title's background register; its text colour stays.
                if (_intro.FlashColour(_clock.Elapsed) is { } flash)
                {
                    var background = (byte)(_titleBase + Intro.FlashRegister);
                    var p = f.Pixels;
                    for (var i = 0; i < p.Length; i++) if (p[i] == background) p[i] = flash;
                }
                break;
            case IntroStep.Credits:
                f.Clear(0);
                // The windows name their insides, corner to corner; the frame lies around them.
                foreach (var (x, y, right, bottom) in Intro.CreditWindows) Chrome.Box(f, x - 1, y - 1, right + 1, bottom + 1);
                foreach (var line in Intro.CreditLines)
                    if (_text(line.Text) is { } s) Chrome.Text(f, _font, line.Column, line.Row, s, line.Colour);
                break;
            default:
                f.Clear(0);
                break;
        }
    }
}
