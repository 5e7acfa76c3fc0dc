namespace GoldBox.Core.Game;

/// <summary>
/// One line of the intro screen: where it is printed, its colour and
/// its text.
/// </summary>
public sealed record IntroLine(int Column, int Row, byte Colour, int Text);
