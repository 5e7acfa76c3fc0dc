using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Screens;

/// <summary>
/// The adventurer's journal: every entry, tavern tale and proclamation number the game's texts
/// named, in the order they were seen, with where and when. Read only; the journal key, back or
/// the controls key close it.
/// </summary>
public sealed class JournalScreen(TextFont font, IScreenHost host, JournalLog journal) : IScreen
{
    // The list takes rows 4 to 19; the help sits on rows 21 to 23, inside the box that ends on row 24.
    private const int FirstRow = 4, PageRows = 16, HelpRow = 22;
    private const int WhereCol = 12, WhenCol = 26;
    private int _top;

    private int Count => journal.Entries.Count;

    private void Scroll(int rows) => _top = Math.Clamp(_top + rows, 0, Math.Max(0, Count - PageRows));

    /// <summary>A right click closes the page; a click on the list's upper or lower half turns the page.</summary>
    public GameAction? MapClick(ScreenClick click)
    {
        if (click.Right) return GameAction.Cancel;
        var row = click.Y / 8 - FirstRow;
        if (row is < 0 or >= PageRows) return null;
        return row < PageRows / 2 ? GameAction.PreviousMember : GameAction.NextMember;
    }

    public void Update(ActionInput input)
    {
        if (input.Pressed(GameAction.Cancel) || input.Pressed(GameAction.Journal) || input.Pressed(GameAction.Controls))
        {
            host.Pop();
            return;
        }
        if (input.Pressed(GameAction.MenuUp)) Scroll(-1);
        if (input.Pressed(GameAction.MenuDown)) Scroll(1);
        if (input.Pressed(GameAction.PreviousMember)) Scroll(-PageRows);
        if (input.Pressed(GameAction.NextMember)) Scroll(PageRows);
        // A notch up shows earlier entries.
        if (input.WheelSteps != 0) Scroll(-input.WheelSteps);
    }

    public void Draw(IndexedFrame f, ActionInput input)
    {
        f.Clear(0);
        Chrome.Box(f, 0, 0, 39, 24);
        Chrome.Text(f, font, 2, 1, "ADVENTURER'S JOURNAL", 15);
        Chrome.Text(f, font, 2, 3, "ENTRY", 14);
        Chrome.Text(f, font, WhereCol, 3, "WHERE", 14);
        Chrome.Text(f, font, WhenCol, 3, "WHEN", 14);
        if (Count == 0) Chrome.Text(f, font, 2, FirstRow, "NO ENTRY SEEN YET", 7);
        for (var i = 0; i < PageRows && _top + i < Count; i++)
        {
            var e = journal.Entries[_top + i];
            var row = FirstRow + i;
            Chrome.Text(f, font, 2, row, Fit(e.Label, WhereCol - 3), 10);
            Chrome.Text(f, font, WhereCol, row, Fit(e.Place.WhereText, WhenCol - WhereCol - 1), 11);
            Chrome.Text(f, font, WhenCol, row, Fit(e.Place.WhenText, 38 - WhenCol), 11);
        }
        if (Count > PageRows)
            Chrome.Text(f, font, 2, FirstRow + PageRows, $"{_top + 1}-{Math.Min(_top + PageRows, Count)} OF {Count}", 7);

        var b = input.Bindings;
        var help = input.LastDevice == InputDevice.Mouse ? "CLICK: PAGE  RIGHT CLICK: BACK"
            : $"{PromptLabels.For(b, GameAction.PreviousMember, input.LastDevice)}/{PromptLabels.For(b, GameAction.NextMember, input.LastDevice)} PAGE  "
              + $"{PromptLabels.For(b, GameAction.Cancel, input.LastDevice)} BACK";
        Chrome.Text(f, font, 2, HelpRow, Fit(help, 37), 7);
    }

    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];
}
