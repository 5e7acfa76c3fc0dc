namespace GoldBox.Client.Play;

/// <summary>
/// One line of a scrolling text window: the text, its colour, and the text column (1-based).
/// </summary>
/// <param name="Text">The line, wrap or pagination already applied.</param>
/// <param name="Colour">Palette index.</param>
/// <param name="Column">Text column, 1-based.</param>
public sealed record ListLine(string Text, byte Colour = 10, int Column = 1);
