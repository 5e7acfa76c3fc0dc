using GoldBox.Client.Input;

namespace GoldBox.Client.Screens;

/// <summary>
/// A scrolling menu window: a list of rows, some of them labels the cursor
/// never lands on, shown through a rectangle with a highlighted row.  The
/// inks (label/item/highlight) are the caller's; drawing is recorded as
/// <see cref="Draws"/>.
/// </summary>
public sealed class ListWindowRoutine
{
  /// <summary>
  /// Each code equals a keypad diagonal in KeypadCodes (7, 1, 9, 3), so those keys arriving as
  /// extended scan codes act as Home, End, PgUp and PgDn.
  /// </summary>
  public const byte HomeCode = 71;
  public const byte EndCode = 79;
  public const byte PgUpCode = 73;
  public const byte PgDnCode = 81;

  /// <summary>Key codes for the cursor diamond, indexed by keypad digit
  /// 1..9 (SW, S, SE, W, centre, E, NW, N, NE), the scan codes the
  /// selector's keypad steps arrive as; <see cref="MenuKey"/> maps digits
  /// into it.</summary>
  public static readonly byte[] KeypadCodes = [79, 80, 81, 75, 76, 77, 71, 72, 73];

  public ListWindowRoutine(
    IReadOnlyList<string> rows,
    ISet<int> labels,
    (int Left, int Top, int Right, int Bottom) window,
    (byte Label, byte Item, byte Highlight) colours,
    bool exit,
    string word)
  {
    Rows = rows;
    Labels = labels;
    Window = window;
    Colours = colours;
    Exit = exit;
    Word = word;

    /* Leading label rows the auto-advance never lands on. */
    var leadingLabels = 0;

    // Stops at rows.Count, so a list made only of labels counts every row as leading.
    while (leadingLabels < rows.Count && labels.Contains(leadingLabels))
    {
      leadingLabels++;
    }

    LeadingLabels = leadingLabels;
  }

  public IReadOnlyList<string> Rows { get; }

  public ISet<int> Labels { get; }

  public (int Left, int Top, int Right, int Bottom) Window { get; }

  public (byte Label, byte Item, byte Highlight) Colours { get; }

  public bool Exit { get; }

  public string Word { get; }

  public int LeadingLabels { get; }

  public int WindowRows => Window.Bottom - Window.Top + 1;

  public int Width => Window.Right - Window.Left + 1;

  /// <summary>The first row on screen.</summary>
  public int Top { get; private set; }

  /// <summary>The highlighted row.</summary>
  public int Position { get; private set; }

  /// <summary>
  /// Puts the cursor on <paramref name="position"/> (or the nearest item row
  /// above it) with <paramref name="top"/> as the first row shown; false
  /// when there are no rows.
  /// </summary>
  public bool Enter(int top, int position, bool redraw, ref int cell)
  {
    // With no rows, cell and the draw list are left untouched.
    if (Rows.Count == 0)
    {
      Position = 0;
      Top = top;

      return false;
    }

    // Resets the highlighted menu word to the first.
    cell = 1;

    // The highlighted row may not sit above the first row shown, and moving top forces a repaint.
    if (top > position)
    {
      top = position;
      redraw = true;
    }

    if (top > Rows.Count)
    {
      top = 0;
      redraw = true;
    }

    // Setting one past the target and stepping up lands on the target, then label skipping goes on
    // upward. For example, position 4 with row 4 a label ends on row 3. A position past the list's
    // end clamps to the last row.
    Top = top;
    Position = position + 1;
    StepRow(false);

    if (redraw)
    {
      DrawRows();
    }

    return true;
  }

  /// <summary>The bottom status line.</summary>
  public string MenuLine()
  {
    /* Only the words the window can still act on. */
    var (canDown, canUp) = ListWindowSteps.Words(
      Top,
      WindowRows,
      Rows.Count,
      LeadingLabels);

    // For example, a Word of "Choose" with rows below and Exit set gives "Choose Next Exit".
    return Word +
      (canDown ? " Next" : "") +
      (canUp ? " Prev" : "") +
      (Exit ? " Exit" : "");
  }

  /// <summary>
  /// The key router for a pressed key; <c>null</c> keeps it.  A non-null
  /// <c>Index</c> is a fired choice, <c>-1</c> when none was highlighted.
  /// </summary>
  public (int Index, byte Key)? Key(byte key, bool ext)
  {
    // Computed before the key acts, so the paging checks use the current top.
    var (canDown, canUp) = ListWindowSteps.Words(
      Top,
      WindowRows,
      Rows.Count,
      LeadingLabels);

    /* The extended keys first. */
    if (ext)
    {
      switch (key)
      {
        // Home and End move a single row up or down, wrapping within the window, rather than
        // jumping to the list's ends.
        case HomeCode: StepRow(false); break;
        case EndCode: StepRow(true); break;
        case PgUpCode: if (canUp) { PageWindow(false); } break;
        case PgDnCode: if (canDown) { PageWindow(true); } break;
      }

      return null;
    }

    switch (key)
    {
      // Unlike PgUp and PgDn, these page without the Words check; Page clamps top either way.
      case (byte)'P':
        PageWindow(false);
        return null;

      case (byte)'N':
        PageWindow(true);
        return null;

      /* The 0/ESC/E exit (a mouse right click reads as ESC).  */
      case 0:
      case 27:
      case (byte)'E':
        // An exit reports index -1 with key 0, whichever of the three keys was pressed.
        return (-1, (byte)0);

      /* Whatever else goes back fired as the highlighted row.  */
      default:
        // The key goes back with the row, so the caller can tell which key fired it.
        return ((Position >= 0 && Position < Rows.Count) ? Position : -1, key);
    }
  }

  /// <summary>
  /// Re-inks the highlighted row.
  /// </summary>
  public void DrawLit(bool lit)
  {
    if (Position < 0 || Position >= Rows.Count)
    {
      return;
    }

    var (col, text) = Trimmed(Rows[Position]);

    var colour = lit
      ? Colours.Highlight
      : (Labels.Contains(Position)
        ? Colours.Label
        : Colours.Item);

    // Trimmed's column is 1-based, hence the -1. The & 0xff keeps the values in byte range.
    Draws.Add(new Draw(
      's',
      (Window.Left + col - 1) & 0xff,
      (Window.Top + Position - Top) & 0xff,
      colour & 0xff,
      text));
  }

  /// <summary>
  /// The display text for a row: skips leading blanks, trims trailing blanks.
  /// </summary>
  public static (int Column, string Text) Trimmed(string s)
  {
    var len = s.Length;
    var start = 1;

    while (start < len && s[start - 1] == ' ')
    {
      start++;
    }

    var end = len;

    while (end > 1 && s[end - 1] == ' ')
    {
      end--;
    }

    /* The byte-wrapped length. */
    var length = (end - start + 1) & 0xff;

    // For example, "  AB " gives column 3 and "AB". Math.Min keeps the substring inside the
    // string.
    return (start,
      start <= len
        ? s.Substring(start - 1, Math.Min(length, len - start + 1))
        : "");
  }

  public List<Draw> Draws { get; } = [];

  private void StepRow(bool down)
  {
    Position = ListWindowSteps.Step(Position, Top, WindowRows, Rows.Count, down);
    // Label skipping continues in the same direction as the step.
    Position = ListWindowSteps.SkipLabels(Position, Top, WindowRows, Rows.Count, down, Labels.Contains);
  }

  private void PageWindow(bool down)
  {
    (Position, Top) = ListWindowSteps.Page(Position, Top, WindowRows, Rows.Count, down);
    // The repaint needs only the new top; label skipping afterwards changes only Position.
    DrawRows();
    Position = ListWindowSteps.SkipLabels(Position, Top, WindowRows, Rows.Count, down, Labels.Contains);
  }

  /// <summary>
  /// Repaints the visible rows: the window cleared, then rows from
  /// <see cref="Top"/>, each padded with spaces to the window width.
  /// </summary>
  private void DrawRows()
  {
    Draws.Add(new Draw('b', Window.Left, Window.Top, Window.Right, "", Window.Bottom));

    // i >= 0 keeps a negative top from indexing the list.
    for (int row = Window.Top, i = Top; i >= 0 && i < Rows.Count && row <= Window.Bottom; i++, row++)
    {
      var s = Rows[i];

      Draws.Add(new Draw(
        's',
        Window.Left,
        row,
        (Labels.Contains(i) ? Colours.Label : Colours.Item) & 0xff,
        s));

      // Rows longer than the window are drawn whole, not cut.
      if (s.Length < Width)
      {
        Draws.Add(new Draw('g', Window.Left + s.Length, row, 0, "", Width - s.Length, ' '));
      }
    }
  }

  /// <summary>The number of letters and digits in a menu line, at least 1.</summary>
  public static int WordCount(string menu) =>
    Math.Max(1, menu.Count(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9'));

  /// <summary>
  /// Maps a typed key onto a menu line: <c>,</c> and <c>.</c> move the
  /// highlighted word, a word's letter picks it, ESC gives 0; on the keypad
  /// the digits become the cursor diamond's scan codes.  <c>null</c> keeps
  /// the key.
  /// </summary>
  public static (byte, bool)? MenuKey(byte ch, byte scan, string menu, bool keypad, bool enterGives13, ref int cell)
  {
    var words = WordCount(menu);

    // A cell left over from a longer menu returns to the first word.
    if (cell > words)
    {
      cell = 1;
    }

    // A zero char is an extended key. Only keypad windows pass its scan code on.
    if (ch == 0)
    {
      return keypad ? (scan, true) : null;
    }

    if (ch == 27)
    {
      return ((byte)0, false);
    }

    if (ch == 13)
    {
      return enterGives13 ? ((byte)13, false) : null;
    }

    if (ch == ',')
    {
      // Wraps from the first word to the last.
      cell = cell == 1 ? words : cell - 1;
      return null;
    }

    if (ch == '.')
    {
      cell = cell == words ? 1 : cell + 1;
      return null;
    }

    var upper = ch is >= 97 and <= 122 ? (byte)(ch - 32) : ch;
    var matched = false;

    if (upper is >= 65 and <= 90 or >= 48 and <= 57 or 32)
    {
      if (upper == ' ')
      {
        matched = true;
      }
      else
      {
        var word = 0;

        // The counter advances on each capital or digit, and a match takes the count at that
        // point. With "Choose Next Exit", 'n' gives cell 2. A later match overrides an earlier
        // one.
        foreach (var c in menu)
        {
          if (c is >= 'A' and <= 'Z' or >= '0' and <= '9')
          {
            word++;
          }

          if (c == upper)
          {
            matched = true;
            cell = word;
          }
        }
      }
    }

    // On the keypad, digits and backslash return as extended codes even when no menu word matched.
    if (keypad && (upper is >= 49 and <= 57 || upper == 92))
    {
      return (upper == 92 ? (byte)55 : KeypadCodes[upper - 49], true);
    }

    return matched ? (upper, false) : null;
  }

  /// <summary>
  /// The digit row's diagonals (1, 3, 7, 9 without Shift) as keypad scan
  /// codes; <c>null</c> for anything else.
  /// </summary>
  public static byte? DigitRowKey(ActionInput input)
  {
    // Shift is excluded so Shift+digit keeps its own meaning. For example, D7 gives 71, the Home
    // code.
    if (input.NewInput is not { } pressed ||
      pressed.Item1 != InputDevice.Keyboard ||
      pressed.Item2 is not { Length: 2 } name ||
      name[0] != 'D' ||
      name[1] is not ('1' or '3' or '7' or '9') ||
      input.NewShiftHeld)
    {
      return null;
    }

    return KeypadCodes[name[1] - '1'];
  }

  public sealed record Draw(
    char Kind,
    int Col,
    int Row,
    int Colour,
    string Text = "",
    int Count = 0,
    int Char = 0);
}
