/*
 * Keeps the client's current art set (DOS, Best or Amiga) and pushes each change to the view,
 * combat, picture and overland art holders, reloading the rune, font, frame and gadget art with
 * the base palette. The constructor builds the holders and applies the first choice through Use.
 * Set does the same and then raises Changed. The intro helpers prefer complete non-DOS INTRO art
 * and fall back to the TITLE container. Static helpers cycle, label and parse choices.
 */
using GoldBox.Data.Dax;
using GoldBox.Data.Games;
using GoldBox.Data.Por;
using Microsoft.Xna.Framework.Graphics;

namespace GoldBox.Client.Play;

public sealed class ClientArt
{
    private readonly IGameContent? _content;
    private readonly PorViewArt? _view;
    public const string IntroContainer = "TITLE";

    public ClientArt() : this(null, null, new ScreenPalette(), PorArtChoice.Dos)
    {
    }

    public ClientArt(
        IGameContent? content,
        PorViewArt? view,
        ScreenPalette palette,
        PorArtChoice choice)
    {
        _content = content;
        _view = view;
        Palette = palette;
        Combat = content is null
            ? new CombatArt()
            : new CombatArt(content);
        // Pictures starts on Dos. The Use call below switches it to the requested choice.
        Pictures = new ViewPictures(
            content,
            PorArtChoice.Dos,
            null);
        Overland = new OverlandArt(content);
        // Use must run last because it calls UseArt on every holder created above.
        Use(choice);
    }

    public ScreenPalette Palette { get; }
    public CombatArt Combat { get; }
    public ViewPictures Pictures { get; }
    public OverlandArt Overland { get; }
    public PorArtChoice Choice { get; private set; }
    public RuneGlyphs? Runes { get; private set; }
    public bool AmigaTextFont => _view?.Font.Face is not null;

    public Action<PorArtChoice>? Changed { get; set; }

    /// <summary>
    /// Unlike the constructor, this raises Changed after the art is switched, so listeners see the
    /// new state.
    /// </summary>
    public void Set(PorArtChoice choice)
    {
        Use(choice);
        Changed?.Invoke(choice);
    }

    private void Use(PorArtChoice choice)
    {
        Choice = choice;
        _view?.UseArt(choice, Palette.Base);
        Combat.UseArt(choice, Palette.Base);
        Pictures.UseArt(choice, Palette.Base);
        Overland.UseArt(choice, Palette.Base);
        // These loads rerun on every switch. With no content they receive null.
        Runes = RuneGlyphs.Load(_content, choice, Palette.Base);
        if (_view is not null)
            _view.Font.Face = AmigaText.Load(
                _content, choice, Palette.Base);
        Frame = AmigaFrame.Load(
            _content, choice, Palette.Base);
        Gadget = AmigaGadget.Load(
            _content, choice, Palette.Base);
    }
    public AmigaGadget Gadget { get; private set; }
    public AmigaFrame Frame { get; private set; }
    /// <summary>
    /// DOS never queries content. Otherwise INTRO image 1 counts only if its variant isn't "dos"
    /// and its first frame has at least one item.
    /// </summary>
    public PorArtImage? Title()
    {
        var art = Choice != PorArtChoice.Dos
            ? _content?.Art("intro".ToUpperInvariant(), 1, Choice)
            : null;
        return art is { Variant: not "dos" } &&
            art.Frames is [{ Items.Count: > 0 }, ..]
            ? art
            : null;
    }

    public IReadOnlyList<PorArtImage>? AmigaIntroPages()
    {
        var title = Title();
        if (title is null)
            return null;
        List<PorArtImage> pages = [];
        // Pages 2 through 9 must all be complete, or the whole Amiga intro is dropped. On success
        // the list holds those eight pages plus the title, for nine in all.
        for (var p = 2; p < 10; p++)
        {
            // Only complete Amiga art pages replace the DOS intro.
            var page = _content?.Art(
                "intro".ToUpperInvariant(),
                p,
                Choice);
            if (page is not { Variant: not "dos", Frames: [{ Items.Count: > 0 }, ..] })
                return null;
            pages.Add(page);
        }
        pages.Add(title);
        return pages;
    }

    public PorArtImage? IntroLogo() =>
        _content?.Art(IntroContainer, 1);

    /// <summary>
    /// Falls back to TITLE image 2 when there is no Amiga title.
    /// </summary>
    public PorArtImage? IntroTitle() =>
        Title() ??
        _content?.Art(
            IntroContainer,
            2);

    public static PorArtChoice Next(PorArtChoice c) => c switch
    {
        PorArtChoice.Dos => PorArtChoice.Best,
        PorArtChoice.Best => PorArtChoice.Amiga,
        _ => PorArtChoice.Dos
    };

    /// <summary>
    /// With three choices, two forward steps equal one step back: Previous(Dos) is Next(Best),
    /// which is Amiga.
    /// </summary>
    public static PorArtChoice Previous(PorArtChoice c) =>
        Next(Next(c));

    public static string Label(PorArtChoice c) => c switch
    {
        PorArtChoice.Dos => "ORIGINAL DOS",
        PorArtChoice.Best => "BEST",
        _ => "AMIGA"
    };

    /// <summary>
    /// Trims and lowercases first, so " Original-DOS " parses as Dos. Null or unknown text gives
    /// null.
    /// </summary>
    public static PorArtChoice? Parse(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "dos" or "original" or "original-dos" => PorArtChoice.Dos,
        "best" => PorArtChoice.Best,
        "amiga" => PorArtChoice.Amiga,
        _ => null
    };
}
