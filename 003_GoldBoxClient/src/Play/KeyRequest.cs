using System;
using System.Linq;

namespace GoldBox.Client.Play;

/// <summary>
/// A single key the screen subprogram is waiting on.
/// </summary>
public sealed record KeyRequest(string? Prompt = null) : PlayerRequest
{
    /// <summary>
    /// Whether the key drives an on-screen menu.
    /// </summary>
    public bool AsMenu { get; init; }

    /// <summary>Entries under the on-screen menu the cursor keys drive.</summary>
    public int MenuEntries { get; init; }

    /// <summary>
    /// Whether each pass of the outer loop paints the prompt before re-waiting.
    /// </summary>
    public bool EveryPass { get; init; }

    /// <summary>
    /// The text reprinted after an invalid key.
    /// </summary>
    public string? Original { get; init; }

    /// <summary>
    /// Whether a page prompt is shown around the reprint.
    /// </summary>
    public bool PagePrompt { get; init; }

    /// <summary>
    /// Optional drawing settings for the prompt. The Amiga pen is kept as text, unlike the numeric
    /// pen pair in ChoiceRequest. A null in either means that setting is not given.
    /// </summary>
    public string? AmigaPen { get; init; }
    public byte? Colour { get; init; }

    /// <summary>
    /// How many capital letters and digits <paramref name="original"/> carries.
    /// </summary>
    public static int CountEntries(string original) =>
        original.Count(c => char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c));
}
