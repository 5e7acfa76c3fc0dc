namespace GoldBox.Core.Game;

/// <summary>
/// One step from the end of the game.
/// </summary>
public abstract record EndGameStep;

/// <summary>Clears the text window.</summary>
public sealed record EndGameClearText : EndGameStep;

/// <summary>A line in the text window.</summary>
public sealed record EndGameLine(int Row, int Text) : EndGameStep;

/// <summary>Picture in the top left window.</summary>
public sealed record EndGamePicture(int Block, int Column, int Row) : EndGameStep;

/// <summary>
/// Animation in the top left window, repeated a number of times.
/// </summary>
public sealed record EndGameAnimation(int Block, int Column, int Row, int Loops) : EndGameStep;

/// <summary>Waits for any input.</summary>
public sealed record EndGamePause : EndGameStep;

/// <summary>Frame animation from a block, optionally played backwards.</summary>
public sealed record EndGameFrames(int Block, int Column, int Row, bool Backwards) : EndGameStep;
