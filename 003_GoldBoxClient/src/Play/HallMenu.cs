namespace GoldBox.Client.Play;

using System.Collections.Generic;

// One line of the hall's menu: its text and the key that picks it.
public sealed record HallEntry(string Text, char Key);

// Asks for a pick from the hall's menu under a prompt.
public sealed record HallMenuRequest(
    IReadOnlyList<HallEntry> Entries, string Prompt) : PlayerRequest
{
    /// <summary>
    /// Init-only; false unless set when the request is made.
    /// </summary>
    public bool EveryPass { get; init; }
}
