using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// <summary>The party screen's own request: the items listed under a prompt header.</summary>
/// <param name="Items">The entries' names and items.</param>
public sealed record PartyMenuRequest(
    IReadOnlyList<(string, PartyMenuItem)> Items) : PlayerRequest
{
    /// <summary>The bottom-row header.</summary>
    public string Prompt { get; init; } = "";

    /// <summary>Drawn below the items.</summary>
    public string? Notice { get; init; }
}
