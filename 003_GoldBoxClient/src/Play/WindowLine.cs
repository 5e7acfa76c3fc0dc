namespace GoldBox.Client.Play;

/// <summary>
/// One line drawn into a character-cell window: the cell it starts at, its
/// text and its colour.
/// </summary>
public sealed record WindowLine(int Column, int Row, string Text, byte Colour = 10)
{
    /// <summary>Whether the text is drawn as glyphs.</summary>
    public bool Glyphs { get; init; }
}
