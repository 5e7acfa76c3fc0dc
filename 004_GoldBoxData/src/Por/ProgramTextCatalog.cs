using GoldBox.Data.Cotab;

namespace GoldBox.Data.Por;

/// <summary>
/// The static strings a program prints, by overlay address (Overlay) or by image
/// data-segment address (Image).
///
/// One catalog per game build, picked by the overlay's size: each build's overlay is
/// its own compile, so every offset differs and the map is keyed by game.
/// </summary>
public sealed record ProgramTextCatalog(
    string Program,
    int OverlaySize,
    IReadOnlyDictionary<string, int> Overlay,
    IReadOnlyDictionary<string, int> Image)
{
    public static IReadOnlyList<ProgramTextCatalog> All => [PorTextCatalog.Por13, CotabTextCatalog.Cotab13];

    public static ProgramTextCatalog? ForOverlay(int overlaySize) =>
        All.FirstOrDefault(c => c.OverlaySize == overlaySize);

    /// <summary>Prompts and messages by name; empty where the overlay belongs to another build.</summary>
    public Dictionary<string, string> Read(PorProgram p)
    {
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        // A null overlay, or one of another size, gives an empty map, because these offsets hold
        // only in one build's compile.
        if (p.Overlay?.Length != OverlaySize)
        {
            return texts;
        }

        foreach (var (name, addr) in Overlay)
        {
            // A name whose string can't be read is left out rather than mapped to an empty text.
            if (p.OverlayString(addr, 255) is { } s)
            {
                texts[name] = s;
            }
        }

        // Image entries are read second, so a name in both maps ends up with the image's text.
        foreach (var (name, addr) in Image)
        {
            if (PorTextCatalog.ImageString(p.Image, addr) is { } s)
            {
                texts[name] = s;
            }
        }

        return texts;
    }
}
