namespace GoldBox.Client.Screens;

/// <summary>
/// The cursor and paging arithmetic of a list window showing
/// <c>rows</c> of <c>n</c> rows from <c>top</c>.
/// </summary>
public static class ListWindowSteps
{
  /// <summary>One row down or up, wrapping within the visible rows.</summary>
  public static int Step(int row, int top, int rows, int n, bool down)
  {
    if (down)
    {
      row++;

      // Moving past the window bottom or the list end returns to the window top. For example, with
      // top 10, rows 5 and n 13, row 12 goes to 10.
      if (top + rows - 1 < row)
      {
        row = top;
      }

      if (n - 1 < row)
      {
        row = top;
      }
    }
    else
    {
      row--;

      // Moving above the top goes to the window bottom, clamped to the last row. With the same
      // numbers, row 10 goes to 12.
      if (row < top)
      {
        row = top + rows - 1;
      }

      if (n - 1 < row)
      {
        row = n - 1;
      }
    }

    return row;
  }

  /// <summary>Steps on past label rows, at most a window's worth.</summary>
  public static int SkipLabels(int row, int top, int rows, int n, bool down, Func<int, bool> isLabel)
  {
    // Bounded by rows so an all-label window cannot loop forever; it may still return a label.
    for (var i = 0; i < rows && isLabel(row); i++)
    {
      row = Step(row, top, rows, n, down);
    }

    return row;
  }

  /// <summary>One window down or up, keeping the cursor's place in it.</summary>
  public static (int Row, int Top) Page(int row, int top, int rows, int n, bool down)
  {
    var offset = row - top;

    if (down)
    {
      top += rows;

      // Clamps to the last full page, then to 0 when the list is shorter than the window. For
      // example, n 20, rows 9, top 9 gives top 11.
      if (n - rows < top)
      {
        top = n - rows;
      }

      if (top < 0)
      {
        top = 0;
      }
    }
    else
    {
      top -= rows;

      if (top < 0)
      {
        top = 0;
      }
    }

    return (top + offset, top);
  }

  /// <summary>Whether rows remain below and above the window.</summary>
  public static (bool CanDown, bool CanUp) Words(int top, int rows, int n, int leadingLabels = 0) =>
    (n - rows > top, top > leadingLabels);
}
