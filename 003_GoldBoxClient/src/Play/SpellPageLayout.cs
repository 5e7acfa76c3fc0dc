using System.Collections.Generic;
using GoldBox.Data;

namespace GoldBox.Client.Play;

/// <summary>
/// The spell-learning page's layout: the title, its colour and picture, the prompt,
/// and the icon box.
/// </summary>
/// <param name="Name">The title as printed on the page.</param>
/// <param name="NameColour">The title's palette index.</param>
/// <param name="Title">The title picture's asset name.</param>
public sealed record SpellPageLayout(string Name, byte NameColour, string Title)
{
    /// <summary>The page's prompt.</summary>
    public string? Prompt { get; init; }

    /// <summary>The icon box lines.</summary>
    public IReadOnlyList<WindowLine>? Box { get; init; }

    /// <summary>Title and prompt lines are centred by width.</summary>
    public bool CentredTitle { get; init; }

    /// <summary>Label row colour (13 unless set).</summary>
    public byte LabelColour { get; init; } = 13;

    /// <summary>The page owns the complete title placement.</summary>
    public bool WholeTitle { get; init; }

    /// <summary>The title pen under Amiga, where the page sets one.</summary>
    public int? AmigaTitlePen { get; init; }

    /// <summary>
    /// The column the title row is printed at (1 unless set).
    /// </summary>
    public int RowColumn { get; init; } = 1;

    /// <summary>
    /// Column where each spell-list body line begins.
    /// Null means the prompt width, or 1 when there is no prompt.
    /// </summary>
    public int? MenuColumn { get; init; }

    /// <summary>
    /// Resolves the body column: an explicit MenuColumn always wins, even 0. Otherwise a
    /// 12-character prompt gives column 12, and a null or empty prompt gives 1, so the result is
    /// never below 1 unless MenuColumn sets it.
    /// </summary>
    public int MenuStart => MenuColumn ?? (Prompt?.Length is > 0 ? Prompt!.Length : 1);
}
