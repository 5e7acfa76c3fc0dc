namespace GoldBox.Client.Play;

using System.Collections.Generic;
using System.Globalization;
using GoldBox.Core.Explore;

// Asks the player through the view and prints to the text window.
public sealed class Dialog(Func<PlayerRequest, object?> ask, TextWindow text)
{
    /// <summary>
    /// The same window Show and Say print to.
    /// </summary>
    public TextWindow Text { get; } = text;

    /// <summary>
    /// Every request goes through the one delegate. The answer's type depends on the request: an
    /// int for choices, a string for text, a ListAnswer for pages.
    /// </summary>
    public object? Ask(PlayerRequest request) => ask(request);

    // A menu of the items; cancel is what comes back when no index does,
    // falling back to item 0.
    public int Menu(
        IReadOnlyList<string> items, string? prompt = null, int? cancel = null,
        bool partySelect = false, string? memberLetters = null, bool animates = false,
        Func<byte, int?>? keys = null, bool returnStepsFirst = false) =>
        Ask(new ChoiceRequest(null, items, false, cancel)
        {
            MenuPrompt = prompt?.TrimEnd(),
            PartySelect = partySelect,
            MemberLetters = memberLetters,
            Animates = animates,
            ExtendedKeys = keys,
            ExtendedKeysPickFirst = returnStepsFirst,
        }) is int item ? item : cancel ?? 0;

    // Yes (0) / No (1), default No: the first two lines of the menu.
    // True for Yes, so the call reads "if (dialog.YesNo(...))".
    // With colours given, the Amiga look uses the swapped pens as well.
    public bool YesNo(
        string? prompt = null, byte? promptColour = null,
        (byte Paper, byte Ink)? colours = null) =>
        Ask(new ChoiceRequest(null, new[] { "YES", "NO" }, false, 1)
        {
            // Trailing spaces are cut from the prompt. No (1) is pre-selected, and any answer but
            // the int 0, a missing one included, counts as No.
            MenuPrompt = prompt?.TrimEnd(),
            MenuPromptColour = promptColour is { } p
                ? AmigaView.YesNoPrompt(p) : null,
            MenuColours = colours,
            Selected = 1,
            AmigaPens = colours == null ? null
                : AmigaView.YesNoSwappedPens,
        }) is int answer && answer == 0;

    // Prints to the text window; Say then waits for a key.
    public void Show(string message, bool clear = true, byte colour = 10) =>
        Text.Print(message, clear, colour);

    public void Say(string message, bool clear = true, byte colour = 10)
    {
        // The text is printed before the wait, so it stays on screen until the key.
        Show(message, clear, colour);
        WaitKey();
    }

    /// <summary>
    /// The answer is thrown away; only the wait matters.
    /// </summary>
    public void WaitKey(string? prompt = null) => Ask(new KeyRequest(prompt));

    // A party-select menu; 0 when no index comes back.
    public int MenuHelper(IReadOnlyList<string> items) =>
        Ask(new ChoiceRequest(null, items, false) { PartySelect = true,
            ExtendedKeysPickFirst = true }) is int item ? item : 0;

    // A question whose answer is one of the items, shown on the top strip.
    // cancel is what comes back when no index does; null falls back to
    // item 0.
    public int List(string prompt, IReadOnlyList<string> items, int? cancel = null) =>
        Ask(new ChoiceRequest(prompt, items, true, cancel)) is int item
            ? item : cancel ?? 0;

    // A key prompt shown as a menu of the original's entries.
    public void MenuKey(string prompt, string original) =>
        Ask(new KeyRequest(prompt)
        {
            AsMenu = true, MenuEntries = KeyRequest.CountEntries(original),
            Original = original,
        });

    // A number prompt; null on ESC or anything that is not a number.
    public int? Number(string prompt) =>
        int.TryParse(Ask(new TextRequest(prompt.TrimEnd(), true,
            6)) as string ?? "",
            NumberStyles.None, CultureInfo.InvariantCulture, out int n)
            ? n : null;

    // Posts the request and hands back the view's answer, or an empty one.
    public ListAnswer Page(ListRequest request) =>
        Ask(request) as ListAnswer ?? new ListAnswer(-1, 0, 0);
}
