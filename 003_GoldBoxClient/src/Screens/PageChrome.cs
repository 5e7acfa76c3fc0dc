/*
 * Shared layout for combat pages: PageTop and RowAt map between a page's selection, its visible
 * row span and screen rows, and DrawBody paints the frame, free text, the visible slice of the
 * list and an optional box.
 */
using GoldBox.Client.Play;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Screens;

public static class PageChrome
{
    /// <summary>
    /// Scrolls just enough to keep Selected on the last visible line: rows 3 to 7 (window 5), 12
    /// rows and Selected 8 give top 4; the upper clamp, 12 - 5 = 7, keeps the last page full.
    /// </summary>
    public static int PageTop(CombatPage p)
    {
        var window = p.LastRow - p.FirstRow + 1;
        return Math.Clamp(p.Selected - window + 1, 0, Math.Max(0, p.Rows.Count - window));
    }

    public static int? RowAt(CombatPage p, int row)
    {
        // Uses the same top as DrawBody so clicks line up with what is drawn.
        var i = PageTop(p) + row - p.FirstRow;
        if (row < p.FirstRow || row > p.LastRow || i < 0 || i >= p.Rows.Count)
        {
            return null;
        }
        return i;
    }

    public static void DrawBody(
        IndexedFrame f, TextFont font, CombatPage p, bool showSelection = true)
    {
        f.Clear(0);
        var top = p.FrameRows.Min();
        var bottom = p.FrameRows.Max();
        if (Chrome.AmigaFrame is not null)
        {
            // Each pair of consecutive distinct frame rows becomes its own box.
            var edges = p.FrameRows.Distinct().Order().ToList();
            for (var i = 0; i + 1 < edges.Count; i++)
            {
                Chrome.Box(f, 0, edges[i], 39, edges[i + 1]);
            }
        }
        else
        {
            foreach (var r in p.FrameRows)
            {
                Chrome.HLine(f, r, 0, 39);
            }
            Chrome.VLine(f, 0, top, bottom);
            Chrome.VLine(f, 39, top, bottom);
            foreach (var r in p.FrameRows)
            {
                Chrome.BraidCell(f, 0, r, true);
                Chrome.BraidCell(f, 39, r, true);
            }
        }
        if (p.ListCells is { } list)
        {
            foreach (var line in list.FrameSpill)
            {
                font.DrawPassTwoFrom(f, line.Column * 8,
                    line.Row * 8, line.Text, line.Colour, 312);
            }
        }
        foreach (var (col, row, s, c) in p.Texts)
        {
            Chrome.Text(f, font, col, row, Fit(s, 39 - col), c);
        }
        var first = PageTop(p);
        for (var r = 0; p.FirstRow + r <= p.LastRow && first + r < p.Rows.Count; r++)
        {
            var i = first + r;
            if (i == p.Selected && p.ShowSelection && showSelection)
            {
                Chrome.Lit(f, font, p.RowCol, p.FirstRow + r, Fit(p.Rows[i], 39 - p.RowCol), 15, true);
            }
            else
            {
                Chrome.Text(f, font, p.RowCol, p.FirstRow + r,
                    Fit(p.Rows[i], 39 - p.RowCol), 10);
            }
        }
        if (p.Box is { } box)
        {
            Chrome.TextRuns(f, font, box.Runs(21, 22), null);
        }
    }

    /// <summary>
    /// A text at column 39 or beyond gets width 0 or less and draws as empty.
    /// </summary>
    private static string Fit(string s, int n) => n > 0 ? s[..Math.Min(s.Length, n)] : "";
}
