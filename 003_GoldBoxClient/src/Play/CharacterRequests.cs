using GoldBox.Core.Ecl;

namespace GoldBox.Client.Play;

/// <summary>
/// A menu the game asks the player to pick a row from.
/// </summary>
/// <param name="Rows">The menu's rows, every row's label.</param>
/// <param name="Actions">Where each row goes.</param>
/// <param name="CancelAction">What the cancel row is.</param>
public sealed record PickRequest(
    IReadOnlyList<string> Rows,
    IReadOnlyList<string> Actions,
    int CancelAction)
    : PlayerRequest
{
    /// <summary>The answer that tells the routine to redraw rather than naming a row.</summary>
    public const int RowChosen = -1;

    /// <summary>
    /// When the initializer leaves it unset, the column is 1.
    /// </summary>
    public int Column { get; init; } = 1;

    /// <summary>The menu's heading, or <c>null</c> when it has none.</summary>
    public string? Prompt { get; init; }

    /// <summary>
    /// The row of the menu's first label: <c>2</c> with no title, <c>3</c> with one.
    /// </summary>
    public int FirstRow => Title is null ? 2 : 3;

    /// <summary>
    /// The title drawn above the menu, or <c>null</c> for none.
    /// </summary>
    public string? Title { get; init; }

    /// <summary>
    /// Record equality compares Rows, Actions and List with their own Equals, so list instances
    /// that do not override it are matched by reference: two requests with equal contents but
    /// separate lists are not equal. When unset, List holds its type's default value.
    /// </summary>
    public ListRequest List { get; init; }
}

/// <summary>
/// What the character sheet asks next.
/// </summary>
/// <param name="Character">The sheet's character.</param>
/// <param name="Actions">Each row's action.</param>
public sealed record SheetRequest(EclCharacter Character, IReadOnlyList<string> Actions)
    : PlayerRequest
{
    /// <summary>The title the frame printed.</summary>
    public string? Prompt { get; init; }

    /// <summary>
    /// The cancel row, or <c>null</c> when the listing has none.
    /// </summary>
    public int? CancelAction { get; init; }

    /// <summary>
    /// Whether the listing is a party-wide one rather than the character's own.
    /// </summary>
    public bool PartySelect { get; init; }

    /// <summary>
    /// Whether the sheet is shown as a view.
    /// </summary>
    public bool IsView { get; init; }

    /// <summary>
    /// Whether the sheet is the portrait menu.
    /// </summary>
    public bool IsPortraitMenu { get; init; }
}

/// <summary>
/// What a paged character screen asks next.
/// </summary>
/// <param name="Page">The page being shown.</param>
/// <param name="Entries">The page's entries in the order the routine walks them.</param>
/// <param name="Prompt">The page's prompt.</param>
/// <param name="CancelEntry">The entry the game takes to be the page's cancel label.</param>
public sealed record CharacterPageRequest(
    CombatPage Page, IReadOnlyList<string> Entries, string Prompt = null, int CancelEntry = 0)
    : PlayerRequest
{
    /// <summary>The character sheet the page belongs to.</summary>
    public EclCharacter? Sheet { get; init; }

    /// <summary>Whether the page's rows are picked by row rather than by label.</summary>
    public bool PickRows { get; init; }

    /// <summary>Whether the page's rows are coloured as the items sheet's.</summary>
    public bool ItemsPage { get; init; }

    /// <summary>Whether the page folds a detail label into the row.</summary>
    public bool Details { get; init; }
}

/// <summary>
/// What the player is asked at an icon picker.
/// </summary>
/// <param name="Character">The character the picker is for.</param>
/// <param name="OldRecord">The record the picker reads the current icon from.</param>
/// <param name="Actions">Each row's action.</param>
public sealed record IconRequest(EclCharacter Character, byte[] OldRecord, IReadOnlyList<string> Actions)
    : PlayerRequest
{
    /// <summary>The answer that escapes the picker.</summary>
    public const int Escape = -1;

    /// <summary>
    /// OldRecord is a byte array, which record equality compares by reference, so two IconRequests
    /// match only when they share the same array instance, even if every byte agrees. Prompt is
    /// null when the initializer leaves it unset.
    /// </summary>
    public string? Prompt { get; init; }

    /// <summary>The cancel row, or <c>null</c> when there is none.</summary>
    public int? CancelAction { get; init; }

    /// <summary>
    /// Null when the initializer leaves it unset; like every property here, it takes part in record
    /// equality.
    /// </summary>
    public string? Hotkeys { get; init; }
}

/// <summary>
/// What a character menu's modify row asks next.
/// </summary>
/// <param name="Character">The character the turn was set on.</param>
/// <param name="Field">The field being modified.</param>
/// <param name="Actions">Each row's action.</param>
public sealed record ModifyRequest(EclCharacter Character, int Field, IReadOnlyList<string> Actions)
    : PlayerRequest
{
    /// <summary>The prompt shown over the field.</summary>
    public string? Prompt { get; init; }
}
