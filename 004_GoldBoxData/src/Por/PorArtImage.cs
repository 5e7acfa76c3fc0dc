using GoldBox.Data.Dax;

namespace GoldBox.Data.Por;

/// <summary>A resolved Pool art image: the DAX pictures that draw it, plus the
/// palette the engine holds for pictures, as RGB bytes.</summary>
public sealed record PorArtImage(
    string Variant,
    IReadOnlyList<DaxPicture> Frames,
    byte[] PaletteRgb)
{
}
