using GoldBox.Client.Input;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Screens;

/// <summary>One row block of the settings window: a side heading owning the toggles
/// beneath it, in presentation order.</summary>
/// <param name="Name">The heading row's label.</param>
/// <param name="Toggles">Its rows, in presentation order.</param>
public sealed record OptionGroup(
  string Name,
  IReadOnlyList<SettingToggle> Toggles);

/// <summary>
/// The settings window: grouped toggles under their headings, with the
/// highlighted toggle's explanation below.
/// </summary>
public sealed class OptionsScreen : IScreen
{
  /// <summary>
  /// Rows 3–11 list lines, row 12 shows MORE, row 13 the description heading, rows 14–22 its text,
  /// row 23 the prompt, all inside the box ending at row 24.
  /// </summary>
  internal const int FirstRow = 3;
  internal const int PageRows = 9;
  internal const int MoreRow = 12;
  internal const int DescRow = 13;
  internal const int DescLines = 9;
  internal const int PromptRow = 23;
  internal const int DescWidth = 37;

  private readonly TextFont font;
  private readonly IScreenHost host;
  private readonly (string Label, SettingToggle? Toggle)[] _lines;
  private int _selected;
  private int _top;
  private string _note;

  public OptionsScreen(TextFont font, IScreenHost host, IReadOnlyList<OptionGroup> groups)
  {
    this.font = font;
    this.host = host;

    // Groups without toggles are dropped, so no heading stands alone. A heading line carries a
    // null toggle.
    _lines = groups
      .Where(g => g.Toggles.Count > 0)
      .SelectMany(g => new[] { (g.Name, (SettingToggle?)null) }
        .Concat(g.Toggles.Select(t => ("", (SettingToggle?)t))))
      .ToArray();

    // Stays -1 until Update or Draw picks the first toggle.
    _selected = -1;
    _note = "";
  }

  private int[] Selectable => Enumerable.Range(0, _lines.Length)
    .Where(i => _lines[i].Toggle is not null)
    .ToArray();

  /// <summary>True when the lines outgrow the panel's nine rows.</summary>
  private bool Scrolls => _lines.Length > PageRows;

  private SettingToggle? Selected => _selected >= 0 ? _lines[_selected].Toggle : null;

  private void EnsureSelected()
  {
    if (_selected < 0 && Selectable is [var first, ..])
    {
      _selected = first;
    }
  }

  private void Move(bool down)
  {
    var s = Selectable;

    if (s.Length == 0)
    {
      return;
    }

    var i = Array.IndexOf(s, _selected);
    // Adding s.Length - 1 rather than subtracting 1 keeps the modulo non-negative, wrapping from
    // first to last.
    _selected = s[(i + (down ? 1 : s.Length - 1)) % s.Length];
    _note = "";

    /* A selected line brings its own section header into view above, so
       the panel scrolls a row early rather than showing the line with its
       header off the top. */
    var visibleFrom = _selected > 0 && _lines[_selected - 1].Toggle is null
      ? _selected - 1
      : _selected;

    if (visibleFrom < _top)
    {
      _top = visibleFrom;
    }
    else if (_selected >= _top + PageRows)
    {
      _top = _selected - PageRows + 1;
    }
  }

  /// <summary>One page on, clamped to the last full page and wrapping back
  /// to the first after it.</summary>
  private void Page()
  {
    // For 20 lines the tops go 0, 9, 11, then back to 0. The selection does not follow the page.
    _top = _top + PageRows >= _lines.Length
      ? 0
      : Math.Min(_top + PageRows, _lines.Length - PageRows);
  }

  /// <summary>The visible line under a pixel row, if any.</summary>
  private int? LineAt(int y)
  {
    // Text rows are 8 pixels tall.
    var row = y / 8 - FirstRow;

    return row >= 0 && row < PageRows && _top + row < _lines.Length
      ? _top + row
      : null;
  }

  public GameAction? MapClick(ScreenClick click)
  {
    if (click.Right)
    {
      return GameAction.Cancel;
    }

    if (Scrolls && click.Y / 8 == MoreRow)
    {
      Page();
      return null;
    }

    // Clicks on headings do nothing. A toggle click selects it and returns Confirm for Update to
    // act on.
    if (LineAt(click.Y) is { } n && _lines[n].Toggle is not null)
    {
      _selected = n;
      return GameAction.Confirm;
    }

    return null;
  }

  public void Hover(int x, int y)
  {
    if (LineAt(y) is not { } n || _lines[n].Toggle is null)
    {
      return;
    }

    // The note is cleared only when the selection actually changes.
    if (n != _selected)
    {
      _selected = n;
      _note = "";
    }
  }

  /// <summary>
  /// The wrapped description of the highlighted toggle: the explanation
  /// picked for the device in hand, or nothing when it has none.
  /// </summary>
  internal IReadOnlyList<string> Description(InputDevice device)
  {
    if (Selected is not { } toggle ||
      toggle.ExplanationFor(device) is not { Length: > 0 } text)
    {
      return [];
    }

    return TextWrap.Lines(text, DescWidth);
  }

  public void Update(ActionInput input)
  {
    EnsureSelected();

    // Controls closes the screen as Cancel does.
    if (input.Pressed(GameAction.Cancel) || input.Pressed(GameAction.Controls))
    {
      host.Pop();
      return;
    }

    if (input.Pressed(GameAction.MenuUp))
    {
      Move(false);
    }

    if (input.Pressed(GameAction.MenuDown))
    {
      Move(true);
    }

    /* Enter/Right opens a sub-screen; plain toggles step forward on
     * Enter/Right and back on Left. */
    if (Selected?.Opens is { } open &&
      (input.Pressed(GameAction.Confirm) || input.Pressed(GameAction.MenuRight)))
    {
      _note = "";
      host.Push(open(font, host));
      return;
    }

    if (Selected is { Opens: null } t &&
      (input.Pressed(GameAction.Confirm) ||
        input.Pressed(GameAction.MenuLeft) ||
        input.Pressed(GameAction.MenuRight)))
    {
      // Left steps back; Confirm and Right step forward. If Left is pressed together with another
      // key, it wins.
      t.Step(!input.Pressed(GameAction.MenuLeft));
      // The note replaces the footer until the selection moves.
      _note = t.Row + ".";
    }
  }

  public void Draw(IndexedFrame f, ActionInput input)
  {
    EnsureSelected();
    f.Clear(0);
    Chrome.Box(f, 0, 0, 39, 24);

    Chrome.Text(f, font, 2, 1, "OPTIONS", 15);
    Chrome.Text(f, font, MoreRow, 1, "(FIRST VALUE = ORIGINAL)", 7);

    if (_lines.Length == 0)
    {
      Chrome.Text(f, font, 2, FirstRow, "NO OPTIONS YET.", 7);
    }

    for (var i = 0; i < PageRows && _top + i < _lines.Length; i++)
    {
      var n = _top + i;
      var (label, toggle) = _lines[n];

      if (toggle is null)
      {
        /* A section heading, dim and at the left margin. */
        Chrome.Text(f, font, 2, FirstRow + i, Fit(label, 36), 7);
        continue;
      }

      // Headings at column 2 with width 36, and toggles at column 3 with width 35, both end at
      // column 38, inside the box.
      Chrome.Text(f, font, 3, FirstRow + i, Fit(toggle.Row, 35), n == _selected ? (byte)15 : (byte)11);

      /* The selection caret beside the column. */
      if (n == _selected)
      {
        Chrome.Text(f, font, 1, FirstRow + i, ">", 14);
      }
    }

    if (Scrolls)
    {
      // The range is 1-based, for example "MORE (10-18 OF 20)".
      Chrome.Text(f, font, 2, MoreRow, $"MORE ({_top + 1}-{Math.Min(_top + PageRows, _lines.Length)}" +
        $" OF {_lines.Length})", 7);
    }

    /* The key prompt for the device in hand. */
    var bindings = input.Bindings;

    var footer = input.LastDevice switch
    {
      InputDevice.Mouse => "CLICK TO CHANGE  RIGHT CLICK: BACK",
      InputDevice.Gamepad =>
        $"{PromptLabels.For(bindings, GameAction.Confirm, InputDevice.Gamepad)} CHANGE  " +
        $"{PromptLabels.For(bindings, GameAction.Cancel, InputDevice.Gamepad)} BACK",
      _ =>
        $"{PromptLabels.For(bindings, GameAction.Confirm, InputDevice.Keyboard)} CHANGE  " +
        $"{PromptLabels.For(bindings, GameAction.Cancel, InputDevice.Keyboard)} BACK",
    };

    /* The highlighted toggle's explanation. */
    if (Selected is { } sel &&
      Description(input.LastDevice) is { Count: > 0 } info)
    {
      Chrome.Text(f, font, 2, DescRow, Fit(sel.Label, DescWidth), 14);

      // Lines beyond nine are dropped, so the text never reaches the prompt row.
      for (var n = 0; n < Math.Min(DescLines, info.Count); n++)
      {
        Chrome.Text(f, font, 2, 14 + n, Fit(info[n], DescWidth), 7);
      }
    }

    if (_note.Length > 0)
    {
      Chrome.Text(f, font, 2, PromptRow, Fit(_note, DescWidth), 14);
    }
    else
    {
      Chrome.Text(f, font, 2, PromptRow, Fit(footer, DescWidth), 7);
    }
  }

  /// <summary>
  /// Cuts without marking the cut.
  /// </summary>
  private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];
}
