using System;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Play;

/// <summary>The answer to a list prompt.</summary>
public sealed record ListAnswer(int Action, int Row = 0, int Top = 0);

/// <summary>Asking for one line of text, typed into the command line.</summary>
public sealed record TextRequest(string Prompt, bool Numeric, int MaxLength) : PlayerRequest
{
    /// <summary>
    /// Takes never reads this flag, so it has no effect on which characters are accepted.
    /// </summary>
    public bool ScriptInput { get; init; }

    /// <summary>The value the typed number must not exceed; where it is set, only digits are taken.</summary>
    public ushort? Maximum { get; init; }

    /// <summary>The text is kept as the player typed it, any printable character included.</summary>
    public bool KeepsCase { get; init; }

    /// <summary>Whether a typed character becomes part of the answer.</summary>
    public bool Takes(char c) => Maximum is not null || (Numeric && AmigaView.On) ? c is >= '0' and <= '9' :
                                 KeepsCase ? c is >= ' ' and <= '~' : DosLineInput.Types(c);
}

/// <summary>
/// Time passing, during interlude commands such as waiting or boarding the ship.
/// </summary>
public sealed record DelayRequest(TimeSpan Duration) : PlayerRequest
{
    /// <summary>The answer reports whether the player pressed a key.</summary>
    public bool ReportInput { get; init; }

    /// <summary>A line shown while the delay runs, with its colour.</summary>
    public (string Text, byte Colour)? BottomLine { get; init; }

    /// <summary>The command already typed at the bottom line is kept while time passes.</summary>
    public bool KeepCommandLine { get; init; }

    public bool Chained { get; init; }

    /// <summary>The delay is the animation of a routine, paced through
    /// <see cref="AnimationTiming.Apply"/>.</summary>
    public bool Animation { get; init; }
}

/// <summary>
/// Thrown into the thread running the game logic when the program is closed while a command
/// is still waiting on the player.
/// </summary>
public sealed class RunnerCancelledException : Exception
{
    /// <summary>
    /// ScriptRunner's thread catches this and drops it, so a stopped command ends with Fault still
    /// null and only Busy and Pending cleared.
    /// </summary>
    public RunnerCancelledException() : base("the game logic was stopped") { }
}
