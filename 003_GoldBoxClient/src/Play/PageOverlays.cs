using GoldBox.Core;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// <summary>A list request: the entries to pick from, the prompt and the entry that cancels.</summary>
public sealed record PageRequest(IReadOnlyList<string> Entries, string Prompt, int CancelEntry)
    : PlayerRequest
{
    /// <summary>The answer value for a picked row.</summary>
    public const int RowPicked = -10;

    /// <summary>Whether whole rows are picked.</summary>
    public bool PickRows { get; init; }

    /// <summary>Whether weapon hands are drawn marked.</summary>
    public bool WeaponMarks { get; init; }

    /// <summary>Whether the highlight is shared.</summary>
    public bool SharedHighlight { get; init; }
}

/// <summary>A combat walk request, with the movement the walker has left.</summary>
public sealed record CombatMoveRequest(int MovementLeft) : PlayerRequest;

/// <summary>A combat targeting cursor request in the given <see cref="View"/>.</summary>
public sealed record CombatCursorRequest(ManualView View) : PlayerRequest;

/// <summary>A step of the targeting cursor.</summary>
public sealed record CursorWalk(int X, int Y);

/// <summary>An aim cell picked with the cursor.</summary>
public sealed record AimPick(int X, int Y);
