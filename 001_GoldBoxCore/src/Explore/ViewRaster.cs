using System.Collections.Generic;

namespace GoldBox.Core.Explore;

/// <summary>
/// The interior: 88×88 pixels, an 88-pixel bitmap row wide — eleven 8-wide symbols.
/// </summary>
public static class ViewRaster
{
    public const int ViewPixels = 88;

    /// <summary>The four backdrop strips in 1x, in the engine's order — 43 sky, 1 + 2 horizon, 42 ground.</summary>
    public static void DrawBackdrop(IndexedFrame f, int ox, int oy, Backdrop b)
    {
        // The strips of 43 + 1 + 2 + 42 rows fill the 88-pixel height exactly, each one starting
        // where the previous one ends.
        f.FillRect(ox, oy, ViewPixels, 43, b.Sky);
        f.FillRect(ox, oy + 43, ViewPixels, 1, b.Horizon1);
        f.FillRect(ox, oy + 44, ViewPixels, 2, b.Horizon2);
        f.FillRect(ox, oy + 46, ViewPixels, 42, b.Ground);
    }

    /// <summary>Blit symbols at <paramref name="ox"/>, <paramref name="oy"/>; 0 is transparent where asked.</summary>
    public static void DrawSymbols(IndexedFrame f, int ox, int oy, IEnumerable<ViewSymbol> symbols,
        SymbolSet tiles, bool masked)
    {
        foreach (var s in symbols)
            f.DrawTile(ox + s.Column * 8, oy + s.Row * 8, tiles.Tile(s.Symbol), masked);
    }

    public static void Draw3D(IndexedFrame f, int ox, int oy, Backdrop b,
        IEnumerable<ViewSymbol> symbols, SymbolSet tiles)
    {
        // The backdrop is painted first and the symbols are blitted masked over it.
        DrawBackdrop(f, ox, oy, b);
        DrawSymbols(f, ox, oy, symbols, tiles, masked: true);
    }

    /// <summary>Text-screen mode draws every symbol of the grid, background included.</summary>
    public static void DrawAreaMap(IndexedFrame f, int ox, int oy, IEnumerable<ViewSymbol> symbols, SymbolSet tiles)
        => DrawSymbols(f, ox, oy, symbols, tiles, masked: false);
}
