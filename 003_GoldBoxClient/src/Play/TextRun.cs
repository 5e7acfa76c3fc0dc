namespace GoldBox.Client.Play;

/// <summary>
/// One row's straight run of printed text.
/// </summary>
public sealed record TextRun(int Column, int Row, string Text, byte Colour, bool Whole);
