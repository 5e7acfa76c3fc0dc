using System.Globalization;

namespace GoldBox.Client.Play;

/// <summary>The Save Game and Restore Game pages, and the page of a slot's backups.</summary>
public static class SavePages
{
    /// <summary>The Load page's word for opening the chosen save.</summary>
    public const string LoadWord = "LOAD";

    /// <summary>The Save page's word for the slot it will write.</summary>
    public const string SaveWord = "SAVE";

    /// <summary>The Load page's word for a slot's backups.</summary>
    public const string BackupsWord = "BACKUPS";

    /// <summary>The backups page's word for putting a backup back.</summary>
    public const string RestoreWord = "RESTORE";

    /// <summary>Leaving a page without choosing anything.</summary>
    public const string ExitWord = "EXIT";

    /// <summary>Length of a backup's note.</summary>
    public const int NoteLength = 24;

    /// <summary>Asks for the note on the Save Game page.</summary>
    public const string NotePrompt = "NOTE: ";

    /// <summary>The heading above a page and its column titles.</summary>
    private static List<ListLine> Header(string title) =>
        [
            new(title, 15, 1),
            new($"   {"AREA",-19} GAME TIME", 11, 1)
        ];

    /// <summary>
    /// The Load page – the saves and, below them, the autosaves; the chosen slot, or <c>null</c> when
    /// the player leaves.
    /// </summary>
    public static char? PickLoad(SaveBook book, Func<PlayerRequest, object> ask)
    {
        // Kept across passes so the cursor returns to the same row after the backups page.
        int selected = 0;
        while (true)
        {
            // Rebuilt each pass because a restore may have changed the saves.
            var all = book.LoadEntries().ToList();
            if (all.Count == 0) return null;
            var rows = new List<string>();
            var labels = new HashSet<int>();
            var picks = new List<SaveEntry?>();
            foreach (var e in all)
            {
                if (SaveBook.IsAutosave(e.Slot) && (picks.Count == 0 || picks[^1] is { } last && !SaveBook.IsAutosave(last.Slot)))   // the heading once above the autosaves
                {
                    labels.Add(rows.Count);
                    rows.Add("AUTOSAVES");
                    picks.Add(null);
                }
                rows.Add(e.Row);
                picks.Add(e);
            }
            var actions = new List<string> { LoadWord };
            if (book.Settings.SaveBackups) actions.Add(BackupsWord);
            actions.Add(ExitWord);
            // EXIT is always the last action. Every action before it works on a row.
            var back = actions.Count - 1;
            var request = new ListRequest(Header("LOAD WHICH GAME?"), rows, actions, back, 3, 18)
            {
                Labels = labels, RowActions = new HashSet<int>(Enumerable.Range(0, back))
            };
            // The rebuilt list may be shorter, and a heading row moves the cursor to the row below
            // it.
            var at = Math.Clamp(selected, 0, rows.Count - 1);
            request.Selected = labels.Contains(at) ? Math.Min(at + 1, rows.Count - 1) : at;
            var answer = ask(request);
            // EXIT, an unexpected answer, an out-of-range row or the heading row all leave with
            // null.
            if (answer is not ListAnswer { Action: >= 0 } a || a.Action >= back
                || a.Row < 0 || a.Row >= picks.Count || picks[a.Row] is not { } chosen)
                return null;
            selected = a.Row;
            if (actions[a.Action] == LoadWord) return chosen.Slot;
            // Autosaves never get backups, because Write skips them.
            if (actions[a.Action] == BackupsWord && !SaveBook.IsAutosave(chosen.Slot))
                BackupsPage(book, chosen.Slot, ask);
        }
    }

    /// <summary>
    /// The Save Game page – every slot, empty or not. When backups are kept and the chosen slot holds
    /// a save, the player is asked for a note for its backup (<see cref="SaveBook.PendingNote"/>).
    /// </summary>
    public static char? PickSave(SaveBook book, Func<PlayerRequest, object> ask)
    {
        var slots = book.SaveSlots().ToList();
        var rows = slots.Select(s => book.Entry(s)?.Row ?? $"{SaveBook.Label(s),-2} EMPTY").ToList();
        var answer = ask(new ListRequest(Header("SAVE WHICH GAME?"), rows, [SaveWord, ExitWord], 1, 3, 18)
        {
            RowActions = new HashSet<int> { 0 }
        });
        // Only SAVE on a row within the slots picks a slot.
        if (answer is not ListAnswer { Action: 0, Row: >= 0 and var pressed } || pressed >= slots.Count)
            return null;
        var slot = slots[pressed];
        // Cleared so a note from an earlier visit is never attached to this write.
        book.PendingNote = null;
        if (book.Settings.SaveBackups && book.PathOf(slot) is not null)               // a slot with nothing to copy keeps no backup, so no note
            book.PendingNote = (ask(new TextRequest(NotePrompt, false, NoteLength) { KeepsCase = false }) as string)?.Trim() is { Length: > 0 } n ? n : null;
        return slot;
    }

    /// <summary>
    /// A slot's backups, newest first, each with the time it was written and its note beneath it.
    /// RESTORE puts the chosen backup back in its slot.
    /// </summary>
    private static void BackupsPage(SaveBook book, char slot, Func<PlayerRequest, object> ask)
    {
        var all = book.Backups(slot);
        var rows = new List<string>();
        var labels = new HashSet<int>();
        var picks = new List<SaveEntry?>();
        foreach (var backup in all)
        {
            rows.Add(backup.Row);
            picks.Add(backup);
            // This index is the date-and-note line about to be added, so that line cannot be
            // chosen. The first backup fills rows 0 and 1, and row 1 is the label.
            labels.Add(picks.Count);
            rows.Add($"  {backup.Written.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)}{(backup.Note is { } n ? $" {n}" : "")}");
            picks.Add(null);
        }
        // The placeholder is a label, so RESTORE has nothing to act on.
        if (picks.Count == 0) { labels.Add(0); rows.Add("NO BACKUPS."); picks.Add(null); }
        var answer = ask(new ListRequest(Header($"BACKUPS OF {SaveBook.Label(slot)}"), rows, [RestoreWord, ExitWord], 1, 3, 18)
        {
            Labels = labels, RowActions = new HashSet<int> { 0 }
        });
        // Only a backup's own row restores; its note line holds null.
        if (answer is ListAnswer { Action: 0, Row: >= 0 and var pressed } && pressed < picks.Count && picks[pressed] is { } chosen)
            book.Restore(chosen);
    }
}
