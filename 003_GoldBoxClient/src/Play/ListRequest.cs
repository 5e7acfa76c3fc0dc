using System.Collections.Generic;

namespace GoldBox.Client.Play;

/// <summary>
/// A scrolling list window with one set of keys.
///
/// The runtime draws `Lines` in a box at `FirstRow` and offers `Rows` to choose from,
/// paging when the list exceeds `VisibleRows`. A pick carries the matching `Actions`
/// value; `CancelAction` is the action for leaving the window without one.
/// </summary>
public sealed record ListRequest(
    IReadOnlyList<ListLine> Lines, IReadOnlyList<string> Rows, IReadOnlyList<string> Actions,
    int? CancelAction, int FirstRow = 3, int VisibleRows = 18) : PlayerRequest
{
    /// <summary>The pick value that marks a chosen row.</summary>
    public const int RowPicked = -20;

    /// <summary>The row highlighted when the window opens.</summary>
    public int Selected { get; set; }

    /// <summary>The action highlighted when the window opens.</summary>
    public int SelectedAction { get; init; }

    /// <summary>Rows that are actions of their own.</summary>
    public IReadOnlySet<int> RowActions { get; init; } = new HashSet<int>();

    /// <summary>The rows are the party, and a Key.Number on the window means one of them.</summary>
    public bool PartySelect { get; init; }

    /// <summary>Rows that are NOT choices.</summary>
    public IReadOnlySet<int> Labels { get; init; } = new HashSet<int>();

    /// <summary>One selection shared by every row action.</summary>
    public bool SharedHighlight { get; init; }

    /// <summary>The further pages of a list that pages.</summary>
    public ListPaging? Paging { get; init; }

    /// <summary>Where a moved page starts drawing.</summary>
    public int Top { get; init; }

    /// <summary>ENTER picks the highlighted row.</summary>
    public bool EnterPicks { get; init; }

    /// <summary>
    /// The spell page's layout: title, prompt and icon box. null on every other page.
    /// </summary>
    public SpellPageLayout? Spell { get; init; }

    /// <summary>Greyscale the whole body when the pick comes.</summary>
    public bool Grey { get; init; }

    /// <summary>RETURN runs the first action.</summary>
    public bool ReturnRunsFirstAction { get; init; }
}
