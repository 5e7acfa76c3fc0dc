using System.Text;

namespace GoldBox.Client.Play;

/// <summary>
/// Text window. Printing works on whole words. A word that will not fit on the
/// remaining line moves to the next one. A wrap off the bottom pauses, clears the
/// window and carries on, so text is never scrolled.
/// </summary>
public sealed class TextWindow
{
    /// <summary>
    /// The defaults are the script box; IsScriptBox compares the window's bounds against these four
    /// values.
    /// </summary>
    public const int Left = 1, Top = 17, Right = 38, Bottom = 22;
    public const byte ScriptColour = 10;
    private readonly char[,] _chars;
    private readonly byte[,] _colours;
    private readonly int[,] _draws;
    private readonly bool[,] _whole;
    /// <summary>
    /// Raised by one for every draw. Runs and lines are ordered by it, and a cell whose draw is 0
    /// has never been drawn.
    /// </summary>
    private int _lastDraw;
    // Cells outside the window's own rows or columns, such as the cell one past
    // the right edge (see Put). They are kept apart, with the same draw order
    // and whole-word flag that the cells inside the window carry.
    private readonly Dictionary<(int Row, int Column), (char Char, byte Colour, int Draw, bool Whole)>
        _outside = new();
    private readonly int _left, _top, _right, _bottom;
    // Number of clears each row has had.
    private readonly int[] _rowClears = new int[32];
    private readonly List<TextRun> _frameSpill = [];
    public const int MaxText = 255, ScreenRight = 39, ScreenBottom = 24;

    public TextWindow() : this(Left, Top, Right, Bottom) { }
    public TextWindow(int left, int top, int right, int bottom)
    {
        _left = left; _top = top; _right = right; _bottom = bottom;
        _chars = new char[bottom - top + 1, right - left + 1];
        _colours = new byte[bottom - top + 1, right - left + 1];
        _draws = new int[bottom - top + 1, right - left + 1];
        _whole = new bool[bottom - top + 1, right - left + 1];
        Column = left; Row = top;
    }

    public int Column { get; private set; }
    public int Row { get; private set; }
    /// <summary>Called before a full window is cleared to make room for more text.</summary>
    public Action? Pause { get; set; }
    public Action? Typed { get; set; }
    /// <summary>Use the Amiga word print when <see cref="Amiga"/> is not set and the Amiga view is on.</summary>
    public bool AmigaPrint { get; init; } = true;
    public Action? WordTyped { get; set; }
    /// <summary>Glyphs drawn through the printing paths.</summary>
    public int Printed { get; private set; }

    /// <summary>One word every <c>40 * speed</c> milliseconds.</summary>
    public static TimeSpan AmigaWordDelay(int speed) => TimeSpan.FromMilliseconds(40 * speed);

    /// <summary>Nothing but blanks in the window.</summary>
    public bool IsEmpty
    {
        get
        {
            // Only the window's own cells are checked; text stored outside the window does not
            // make it non-empty.
            foreach (var c in _chars)
                if (c is not '\0' and not ' ') return false;
            return true;
        }
    }

    /// <summary>What is printed at a cell, <c>'\0'</c> where nothing is.</summary>
    public (char Char, byte Colour) Cell(int row, int col)
    {
        if (Inside(row, col))
        {
            var c = _chars[row - _top, col - _left];
            return c == '\0' ? ('\0', (byte)0) : (c, _colours[row - _top, col - _left]);
        }
        return _outside.TryGetValue((row, col), out var e) ? (e.Char, e.Colour) : ('\0', (byte)0);
    }

    private bool Inside(int row, int col) =>
        row >= _top && row <= _bottom && col >= _left && col <= _right;

    /// <summary>Cells outside the window's own rows or columns that have been drawn.</summary>
    public IEnumerable<(int Row, int Column)> OutsideCells => _outside.Keys;

    /// <summary>Each row as printed, blanks as spaces and trailing blanks
    /// trimmed.</summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            var lines = new List<string>();
            for (int r = 0; r <= _bottom - _top; r++)
            {
                var chars = new char[_right - _left + 1];
                for (int c = 0; c < chars.Length; c++)
                    chars[c] = _chars[r, c] == '\0' ? ' ' : _chars[r, c];
                lines.Add(new string(chars).TrimEnd());
            }
            return lines;
        }
    }

    /// <summary>How many times a screen row has been cleared.</summary>
    public int RowClears(int row) =>
        row >= 0 && row < _rowClears.Length ? _rowClears[row] : 0;

    /// <summary>
    /// Rows are clamped to 0..31, the size of the counter array. Rows past it are never counted,
    /// and RowClears reports 0 for them.
    /// </summary>
    private void CountClears(int top, int bottom)
    {
        for (int r = Math.Max(0, top); r <= Math.Min(bottom, _rowClears.Length - 1); r++)
            _rowClears[r]++;
    }

    public void Clear()
    {
        CountClears(_top, _bottom);
        Array.Clear(_chars); Array.Clear(_colours); Array.Clear(_draws);
        Array.Clear(_whole); _outside.Clear(); _frameSpill.Clear(); Home();
    }

    /// <summary>Clear the window but keep the runs that reach its right
    /// margin in <see cref="FrameSpill"/>.</summary>
    public void ClearKeepingFrameSpill()
    {
        KeepFrameSpill(_top, _bottom);
        // Copied first because Clear empties _frameSpill along with everything else.
        var survive = _frameSpill.ToList();
        Clear();
        _frameSpill.AddRange(survive);
    }

    /// <summary>Runs that reached the window's right margin when a clear
    /// wiped them.</summary>
    public IReadOnlyList<TextRun> FrameSpill => _frameSpill;

    private bool IsScriptBox => _left == Left && _top == Top && _right == Right && _bottom == Bottom;

    /// <summary>Keep runs that reach the right margin when the Amiga view clears
    /// the window, as the script box always does.</summary>
    public bool KeepsFrameSpill { get; init; }

    /// <summary>Clear the window and put one row of text per entry, cut at the
    /// window's width.</summary>
    public void ListRows(IReadOnlyList<(string Text, byte Colour)> rows)
    {
        ClearRect(_left, _top, _right, _bottom);
        int width = _right - _left + 1;
        // Entries past the window's height are dropped. An empty entry leaves its row blank.
        for (int i = 0; i < rows.Count && _top + i <= _bottom; i++)
            if (rows[i].Text.Length > 0)
                Put(_top + i, _left, rows[i].Text.Length > width ? rows[i].Text[..width] : rows[i].Text, rows[i].Colour);
    }

    /// <summary>Forget the kept spill.</summary>
    public void DropFrameSpill() => _frameSpill.Clear();

    /// <summary>Forget the kept spill on the given rows.</summary>
    public void DropFrameSpill(int top, int bottom) =>
        _frameSpill.RemoveAll(r => r.Row >= top && r.Row <= bottom);

    private void KeepFrameSpill(int top, int bottom)
    {
        foreach (var run in Runs(Math.Max(top, _top), Math.Min(bottom, _bottom)))
            if (run.Column + run.Text.Length - 1 == _right
                && !_frameSpill.Contains(run))
                _frameSpill.Add(run);
    }

    public void Home() { Column = _left; Row = _top; }

    /// <summary>Places text as one whole run at a row and column.</summary>
    public void Put(int row, int col, string text, byte colour = 10)
    {
        // A row outside the window is ignored entirely, including the cell past the right edge.
        if (row < _top || row > _bottom) return;
        // One draw for the whole run.
        int d = ++_lastDraw;
        // The cell one column past the window's right edge is kept apart.
        for (int i = 0; i < text.Length; i++)
        {
            int c = col + i;
            // Only if that cell is still on screen. With the default Right of 38 this is column
            // 39.
            if (c == _right + 1 && c <= ScreenRight)
                _outside[(row, c)] = (Glyph(text[i], AmigaView.On), colour, d, Whole: true);
            if (c < _left || c > _right) continue;
            _chars[row - _top, c - _left] = text[i];
            _colours[row - _top, c - _left] = colour;
            _draws[row - _top, c - _left] = d; _whole[row - _top, c - _left] = true;
        }
    }

    /// <summary>Moves the cursor to an explicit column and row.</summary>
    public void MoveTo(int column, int row)
    {
        Column = column;
        Row = row;
    }

    /// <summary>Every printed line inside the window, oldest draw first. A whole
    /// run ends where its draw ends; a glyph run goes on through blanks until a
    /// glyph of another colour or a whole run.</summary>
    public IReadOnlyList<WindowLine> WindowLines()
    {
        var lines = new List<(int First, WindowLine Line)>();
        for (int row = _top; row <= _bottom; row++)
            for (int c = _left; c <= _right; )
            {
                var (ch0, col0) = Cell(row, c);
                if (ch0 == '\0') { c++; continue; }
                var (first, whole) = DrawOf(row, c);
                int start = c; var text = new StringBuilder();
                if (whole)
                {
                    // A whole run stops at a blank, at a cell of another draw, or at a
                    // single-glyph cell.
                    while (c <= _right && Cell(row, c).Char != '\0' && DrawOf(row, c) is var (f0, w0) && f0 == first && w0)
                        text.Append(Cell(row, c++).Char);
                }
                else
                {
                    // Blanks inside a glyph run become spaces. Trailing ones are trimmed when the
                    // line is added.
                    for (; c <= _right; c++)
                    {
                        var (ch, col) = Cell(row, c);
                        if (ch != '\0' && (col != col0 || DrawOf(row, c).Whole)) break;
                        text.Append(ch == '\0' ? ' ' : ch);
                    }
                }
                lines.Add((first, new WindowLine(start, row, text.ToString().TrimEnd(), col0) { Glyphs = !whole }));
            }
        var ordered = new List<WindowLine>();
        // OrderBy is stable, so lines that share a first draw keep their row-then-column order.
        ordered.AddRange(lines.OrderBy(l => l.First).Select(l => l.Line));
        return ordered;
    }

    /// <summary>A cell's draw and whether it belongs to a whole run.</summary>
    private (int Draw, bool Whole) DrawOf(int row, int col) =>
        Inside(row, col)
            ? (_draws[row - _top, col - _left], _whole[row - _top, col - _left])
            : _outside.TryGetValue((row, col), out var e) ? (e.Draw, e.Whole) : (0, false);

    /// <summary>Printed runs on the given screen rows, oldest draw first. A whole
    /// run joins the following cells of the same colour and draw; any other
    /// glyph is a run of its own.</summary>
    public IReadOnlyList<TextRun> Runs(int top, int bottom)
    {
        var lines = new List<(int First, TextRun Run)>();
        // The scan covers the whole screen, not just the window, so cells stored outside the
        // window are included.
        for (int row = Math.Max(top, 0); row <= Math.Min(bottom, ScreenBottom); row++)
            for (int c = 0; c <= ScreenRight; )
            {
                var (ch0, col0) = Cell(row, c);
                if (ch0 == '\0') { c++; continue; }
                var (first, whole) = DrawOf(row, c);
                // The first glyph is always taken, so a glyph that is not part of a whole run
                // becomes a one-cell run.
                int start = c; var text = new StringBuilder().Append(ch0); c++;
                if (whole)
                {
                    while (c <= ScreenRight && Cell(row, c) is var (ch, col) && ch != '\0' && col == col0
                        && DrawOf(row, c) is var (f2, w2) && f2 == first && w2)
                    { text.Append(ch); c++; }
                }
                lines.Add((first, new TextRun(start, row, text.ToString(), col0, whole)));
            }
        var ordered = new List<TextRun>();
        ordered.AddRange(lines.OrderBy(x => x.First).Select(x => x.Run));
        return ordered;
    }

    /// <summary>Erase one row of the window end to end.</summary>
    public void ClearRow(int row) => ClearRect(_left, row, _right, row);

    /// <summary>Erases a rectangle, outside cells included.</summary>
    public void ClearRect(int left, int top, int right, int bottom)
    {
        // Spill is saved before the cells are erased, and only when the rectangle reaches the
        // window's right margin.
        if (AmigaView.On && (IsScriptBox || KeepsFrameSpill) && right == _right
            && left <= _right) KeepFrameSpill(top, bottom);
        CountClears(Math.Max(top, _top), Math.Min(bottom, _bottom));
        if (_outside.Count > 0)
            foreach (var k in _outside.Keys.Where(k => k.Row >= top && k.Row <= bottom
                && k.Column >= left && k.Column <= right).ToList())
                _outside.Remove(k);
        for (int r = Math.Max(top, _top); r <= Math.Min(bottom, _bottom); r++)
            for (int c = Math.Max(left, _left); c <= Math.Min(right, _right); c++)
            {
                _chars[r - _top, c - _left] = '\0';
                _colours[r - _top, c - _left] = 0;
                _draws[r - _top, c - _left] = 0;
                _whole[r - _top, c - _left] = false;
            }
    }

    public void NewLine() { Column = _left; Row++; }

    public void Print(string text, bool clear = false, byte colour = ScriptColour)
        => PrintIn(_left, _top, _right, _bottom, text, clear, colour);

    /// <summary>Print within an explicit window.</summary>
    public void PrintIn(int left, int top, int right, int bottom, string text, bool clear, byte colour)
    {
        // An explicit Amiga setting wins. When it is unset, the Amiga print needs both AmigaPrint
        // and the Amiga view.
        if (Amiga ?? (AmigaPrint && AmigaView.On)) PrintAmiga(left, top, right, bottom, text, clear, colour);
        else PrintDos(left, top, right, bottom, text, clear, colour);
    }

    public Action? Hang { get; set; }
    public bool OriginalWordEndHang { get; set; }

    /// <summary>Word print on the 8-bit cursor: the clamp, the 255-byte limit
    /// and, with <see cref="OriginalWordEndHang"/>, the index that laps.</summary>
    private void PrintDos(int left, int top, int right, int bottom, string text, bool clear, byte colour)
    {
        if (left > ScreenRight || top > ScreenBottom || right > ScreenRight || bottom > ScreenRight) return;
        // A cursor outside the target rectangle restarts at its top-left corner.
        if (Column < left || Column > right || Row < top || Row > bottom) { Column = left; Row = top; }
        if (clear) { ClearRect(left, top, right, bottom); Column = left; Row = top; }
        // Text is capped at 255 because its length must fit the single byte that index 0 stands
        // for.
        if (text.Length > MaxText) text = text[..MaxText];
        int len = text.Length;
        if (len == 0) return;
        // Index 0 reads the length byte.
        char s(int i) => i != 0 ? text[i - 1] : (char)len;

        // Text indices are 1-based: s(i) is text[i - 1].
        int p = 1;
        do
        {
            int i = p;
            // A word is any leading delimiters, then letters up to a delimiter or space, then,
            // unless a space was reached, any trailing delimiters. Example: in "Hello, world" from
            // p = 1, i stops at 6 on ',', so the word is "Hello," covering 1..6.
            for (; i < len && IsDelimiter(s(i)); i++) { }
            for (; i < len && !IsDelimiter(s(i)) && s(i) != ' '; i++) { }
            if (s(i) != ' ') for (; i + 1 < len && IsDelimiter(s(i + 1)); i++) { }

            // The word takes columns Column..Column + (i - p). Example: at column 35, a six-letter
            // word ends at 40, which is past 38, so it wraps.
            if (Column + (i - p) > right)
            {
                // Row is kept to 8 bits, so 255 + 1 becomes 0. A wrap inside the window draws
                // nothing; the next pass measures the same word again from the new line, without
                // its leading spaces.
                Column = left; Row = Row + 1 & MaxText;
                while (p < len && s(p) == ' ') p++;
                // The pause and clear happen only while text remains. A wrap at the very end
                // leaves the cursor below the window.
                if (Row > bottom && p < len)
                {
                    Column = left; Row = top;
                    Pause?.Invoke();
                    ClearRect(left, top, right, bottom);
                    if (!PutDos(s, ref p, i, colour)) return;
                }
                else if (p == len && left > right)
                {
                    Hang?.Invoke(); return;
                }
            }
            else if (!PutDos(s, ref p, i, colour)) return;
        }
        while (p <= len);
        // If the last word ends exactly at the margin, the cursor moves to the start of the next
        // line.
        if (Column > right)
        {
            Column = left; Row = Row + 1 & MaxText;
        }
    }

    /// <summary>Draws the word up to <paramref name="i"/>. When the 8-bit index
    /// laps to zero the whole buffer is drawn once more and the print hangs.</summary>
    private bool PutDos(Func<int, char> s, ref int p, int i, byte colour)
    {
        while (p <= i)
        {
            DrawGlyph(s(p), colour);
            // With OriginalWordEndHang, p goes from 255 to 0 instead of 256.
            p = OriginalWordEndHang ? p + 1 & MaxText : p + 1;
            if (p == 0)
            {
                // The replay starts at index 0, which reads the length as a character, then goes
                // through all 255 characters of text.
                for (int col = 0; col <= MaxText; col++)
                    DrawGlyph(s(col), colour);
                Hang?.Invoke();
                return false;
            }
        }
        return true;
    }

    /// <summary>One glyph at the cursor, the cursor past it on the 8-bit
    /// column.</summary>
    private void DrawGlyph(char ch, byte colour)
    {
        // Glyphs off screen are not stored, but the column still moves on.
        if (Column <= ScreenRight && Row <= ScreenBottom)
        {
            var glyphChar = Glyph(ch, AmigaView.On);
            int draw = ++_lastDraw;
            if (Inside(Row, Column))
            {
                _chars[Row - _top, Column - _left] = glyphChar;
                _colours[Row - _top, Column - _left] = colour;
                _draws[Row - _top, Column - _left] = draw; _whole[Row - _top, Column - _left] = false;
            }
            else _outside[(Row, Column)] = (glyphChar, colour, draw, false);
            Printed++;
        }
        // The column is 8 bits wide: 255 + 1 becomes 0.
        Column = Column + 1 & MaxText;
        Typed?.Invoke();
    }

    /// <summary>Forces the Amiga print on or off; unset follows the view.</summary>
    public bool? Amiga { get; set; }

    private void PrintAmiga(int left, int top, int right, int bottom,
        string text, bool clear, byte colour)
    {
        if (clear) { ClearRect(left, top, right, bottom); Column = left; Row = top; }
        int p = 0;
        char endsLine;
        do
        {
            // width counts one column per character scanned, including the space or delimiter that
            // ends the word.
            int word = p, width = Column;
            do
            {
                endsLine = p < text.Length ? text[p] : '\0';
                p++; width++;
            }
            while (endsLine != '\0' && endsLine != ' ' && !IsDelimiter(endsLine));
            // A word ended by the end of the text does not count that extra slot. Example: for "Hi
            // there" at column 1, the first pass scans "Hi " giving p = 3, width = 4 and wordEnd =
            // 3.
            int wordEnd = endsLine == '\0' ? p - 1 : p;
            // This wraps when the word's last character, including its closing space or delimiter,
            // would land past the right margin.
            if (width > right + 1) { Row++; Column = left; }
            // Unlike the DOS print, this pauses and clears even when no text remains.
            if (Row > bottom) { Row = top; Column = left; Pause?.Invoke(); ClearRect(left, top, right, bottom); }
            // Put takes 1-based inclusive indices, hence word + 1.
            if (wordEnd > word) Put(text, word + 1, wordEnd, colour, typed: false);
            WordTyped?.Invoke();
        }
        while (endsLine != '\0');
    }

    private int Put(string text, int p, int i, byte colour, bool typed = true)
    {
        for (; p <= i; p++)
        {
            int r = Row - _top, c = Column - _left;
            // Cells outside the window are skipped, but the column still advances past them.
            if (r >= 0 && r < _chars.GetLength(0) && c >= 0 && c < _chars.GetLength(1))
            {
                _chars[r, c] = Glyph(text[p - 1], AmigaView.On);
                _colours[r, c] = colour; _draws[r, c] = ++_lastDraw; _whole[r, c] = false;
                Printed++;
            }

            Column++;
            if (typed) Typed?.Invoke();
        }
        return p;
    }

    /// <summary>The glyph as printed: unchanged on the Amiga, packed otherwise.</summary>
    public static char Glyph(char c, bool amiga)
        => amiga ? c : DosGlyph(c);

    /// <summary>The packed charset: letters upper case, the rest folded into
    /// 64 glyphs.</summary>
    public static char DosGlyph(char c)
    {
        // Characters above 255 are returned unchanged.
        if (c > MaxText) return c;
        if (c is >= 'a' and <= 'z') c = (char)(c - 32);
        // Example: 'a' becomes 'A' (65), 65 & 63 is 1, and 1 + 64 gives 'A' again; '{' (123) & 63
        // is 59, which is ';'. Any input up to 255 ends up in 32..95.
        int ch = c & 63;
        return (char)(ch < 32 ? ch + 64 : ch);
    }

    /// <summary>Punctuation that ends a word.</summary>
    public static bool IsDelimiter(char c) => c is '!' or ',' or '-' or '.' or ':' or ';' or '?';
}
