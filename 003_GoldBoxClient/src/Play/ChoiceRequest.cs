using System;
using System.Collections.Generic;

namespace GoldBox.Client.Play;

/// <summary>
/// A menu the screen subprogram is waiting on.
/// </summary>
/// <remarks>
/// A request built from <c>Prompt</c> and <c>Items</c> alone is the plain
/// labelled row of entries; the optional members describe the other ways a
/// menu is drawn and answered.
/// </remarks>
public sealed record ChoiceRequest(string Prompt,
                                   IReadOnlyList<string> Items,
                                   bool Vertical,
                                   int? CancelIndex = null) : PlayerRequest
{
    /// <summary>
    /// Selects the member before <see cref="Selected"/> without leaving the menu.
    /// </summary>
    public const int PreviousMember = -2;

    /// <summary>
    /// Selects the member after <see cref="Selected"/> without leaving the menu.
    /// </summary>
    public const int NextMember = -3;

    /// <summary>
    /// Selects the first member.
    /// </summary>
    public const int FirstMember = -4;

    /// <summary>
    /// An extra prompt line drawn with the menu.
    /// </summary>
    public string? MenuPrompt { get; init; }

    /// <summary>
    /// Whether the entries are script text whose macros are expanded before drawing.
    /// </summary>
    public bool ScriptText { get; init; }

    /// <summary>
    /// Foreground and background pens used on the Amiga.
    /// </summary>
    public (int Colour, int Background)? AmigaPens { get; init; }

    /// <summary>
    /// A colour for <see cref="MenuPrompt"/> itself.
    /// </summary>
    public byte? MenuPromptColour { get; init; }

    /// <summary>
    /// The entries' colour and the colour used for the entry under the cursor.
    /// </summary>
    public (byte Colour, byte ToggleColour)? MenuColours { get; init; }

    /// <summary>
    /// The columns the entries are drawn at.
    /// </summary>
    public IReadOnlyList<int>? Columns { get; init; }

    /// <summary>
    /// Whether the menu picks a party member.
    /// </summary>
    public bool PartySelect { get; init; }

    /// <summary>
    /// Whether <see cref="ExtendedKeys"/> is asked before the hotkeys.
    /// </summary>
    public bool ExtendedKeysPickFirst { get; init; }

    /// <summary>
    /// Maps a pressed key to the index to select, or null when the key is not handled.
    /// </summary>
    public Func<byte, int?>? ExtendedKeys { get; init; }

    /// <summary>
    /// Letters shown beside the members.
    /// </summary>
    public string? MemberLetters { get; init; }

    /// <summary>
    /// The letters that select each entry; when absent, an entry's first letter is used.
    /// </summary>
    public string? Hotkeys { get; init; }

    /// <summary>
    /// The entry under the cursor.
    /// </summary>
    public int Selected { get; init; }

    /// <summary>
    /// Whether the cursor is always drawn on <see cref="Selected"/>.
    /// </summary>
    public bool SelectedAlways { get; init; }

    /// <summary>
    /// The row the list starts at; ignored when null.
    /// </summary>
    public int? ListRow { get; init; }

    public ListPaging Paging { get; init; }

    public bool Animates { get; init; }

    public bool EveryPass { get; init; }

    /// <summary>
    /// Answers tied to the direction keys. A null in any of these means that direction sets no
    /// answer.
    /// </summary>
    public int? UpAnswer { get; init; }

    public int? DownAnswer { get; init; }

    public int? LeftAnswer { get; init; }

    public int? RightAnswer { get; init; }

    /// <summary>
    /// As with the direction answers, null here means no answer is set.
    /// </summary>
    public int? ConfirmAnswer { get; init; }

    /// <summary>
    /// Hotkeys wins only at positions it covers. Past its end, or when it is null, the entry's
    /// first letter is upper-cased, and an empty entry gives '\0'. With Hotkeys "YN" and Items
    /// ["yes","no","quit"], index 2 gives 'Q'. Letters taken from Hotkeys are returned as written,
    /// not upper-cased. An index past Items fails unless Hotkeys covers it.
    /// </summary>
    public char HotkeyOf(int i) =>
        Hotkeys is { } letters && i < letters.Length ? letters[i]
      : Items[i].Length > 0 ? char.ToUpperInvariant(Items[i][0])
      : '\0';
}
