namespace GoldBox.Core.Explore;

/// <summary>One party-turn command — Do_Heading's keys and the
/// direction menu.</summary>
public enum AreaCommand
{
    TurnLeft,
    TurnRight,
    TurnAround,
    Forward,
    Encamp,
    /// <summary>Toggle the area map beside the 3-D view.</summary>
    AreaMap,
    /// <summary>The view command.</summary>
    View,
    /// <summary>The search toggle.</summary>
    Search,
    /// <summary>The direction menu's headings.</summary>
    TravelNorth,
    TravelEast,
    TravelSouth,
    TravelWest,
    /// <summary>The look command.</summary>
    Look,
    /// <summary>The cast menu.</summary>
    Cast,
    /// <summary>The overland's travel keys, the same headings: its map
    /// keeps north up, so up, right, down and left are north, east,
    /// south and west.</summary>
    TravelForward = TravelNorth,
    TravelRight = TravelEast,
    TravelBack = TravelSouth,
    TravelLeft = TravelWest,
}

/// <summary>The message-buffer line input: typed characters,
/// backspace, and the RETURN/ESC terminators.</summary>
public static class DosLineInput
{
    /// <summary>The characters the message buffer accepts: space
    /// through 'z'.</summary>
    public static bool Types(char c) => c >= ' ' && c <= 'z';

    /// <summary>The terminator keys, RETURN and ESC.</summary>
    public static bool Ends(int key) => key == 13 || key == 27;

    /// <summary>One line from the keys after
    /// <paramref name="start"/>: accepted characters append up to
    /// <paramref name="max"/>, backspace at an empty buffer does
    /// nothing, and the finished line is upcased and cut to 40
    /// characters.  The second return value is the index after the
    /// terminating key; null when no key ends the line.</summary>
    public static (string Text, int NextKey)? Line(
        IReadOnlyList<int> keys, int start, int max)
    {
        var text = new System.Text.StringBuilder();
        for (int i = start; i < keys.Count; i++)
        {
            int key = keys[i];
            // RETURN (13) and ESC (27) lie outside 32-122, so neither is ever appended.
            if (key is >= 32 and <= 122)
            {
                // Keys past max are still scanned for a terminator, but not stored.
                if (text.Length < max)
                    text.Append((char)key);
            }
            else if (key == 8 && text.Length > 0)
            {
                text.Length--;
            }
            // ESC ends the line just as RETURN does, and the typed text is returned either way.
            if (Ends(key))
                return (Finish(text.ToString()), i + 1);
        }
        // When the keys run out before a terminator, nothing is returned and the typed text is
        // lost.
        return null;
    }

    /// <summary>The two post-prompt steps: 'a'-'z' into 'A'-'Z' and
    /// the 40-character save field.</summary>
    public static string Finish(string typed)
    {
        // Only ASCII a-z are upcased; the 40-character cut applies even when max is larger.
        string s = new(typed.Select(c =>
            c is >= 'a' and <= 'z' ? (char)(c - 32) : c).ToArray());
        return s.Length > 40 ? s[..40] : s;
    }

    /// <summary>Turbo Pascal style Val: leading blanks, an optional
    /// sign, then hex ($nn) or decimal digits; null on any other
    /// character or when there are no digits.</summary>
    public static long? Val(string s)
    {
        int i = 0;
        while (i < s.Length && s[i] == ' ') i++;
        bool neg = false;
        if (i < s.Length && (s[i] == '+' || s[i] == '-'))
        {
            neg = s[i] == '-';
            i++;
        }
        bool hex = false;
        // The sign comes before the '$': "-$1F" gives -31.
        if (i < s.Length && s[i] == '$')
        {
            hex = true;
            i++;
        }
        int digits = 0;
        long v = 0;
        for (; i < s.Length; i++)
        {
            char c = s[i];
            // Letters are digits only after '$'; lower and upper case hex are both accepted.
            int d = (c, hex) switch
            {
                (>= '0' and <= '9', _) => c - '0',
                (>= 'A' and <= 'F', true) => c - 'A' + 10,
                (>= 'a' and <= 'f', true) => c - 'a' + 10,
                _ => -1,
            };
            if (d < 0) return null;
            v = v * (hex ? 16 : 10) + d;
            digits++;
        }
        // A lone sign or '$' has no digits and gives null.
        if (digits == 0) return null;
        return neg ? -v : v;
    }

    /// <summary>The hex prompt: a value from 0 to 65536, taken to
    /// 16 bits; null otherwise.</summary>
    public static ushort? Number(string line)
    {
        long? v = Val(line);
        // 65536 passes the range test and wraps to 0 in 16 bits.
        if (v is not (>= 0 and <= 65536)) return null;
        return (ushort)v;
    }
}

/// <summary>Facing arithmetic: eight headings clockwise from
/// north (0); the cardinals are the even ones.</summary>
public static class Facing
{
    /// <summary>The dx/dy tables behind calc_redirect's offsets.</summary>
    private static readonly sbyte[] Dx = { 0, 1, 1, 1, 0, -1, -1, -1 };
    private static readonly sbyte[] Dy = { -1, -1, 0, 1, 1, 1, 0, -1 };

    /// <summary>The eight headings' grid deltas.</summary>
    public static int DeltaX(int facing) => Dx[facing & 7];

    public static int DeltaY(int facing) => Dy[facing & 7];
    public const int North = 0, East = 2, South = 4, West = 6;

    /// <summary>
    /// Turns move two headings at a time, so a cardinal facing stays cardinal: north (0) turns left
    /// to west (6).
    /// </summary>
    public static int Left(int facing) => (facing + 6) & 7;   // Left_Turn
    public static int Right(int facing) => (facing + 2) & 7;  // Right_Turn
    public static int Back(int facing) => (facing + 4) & 7;

    /// <summary>The cardinal facings the wall cells address.</summary>
    public static bool IsCardinal(int facing) =>
        facing is North or East or South or West;

    /// <summary>
    /// Odd headings, the diagonals, give '?'.
    /// </summary>
    public static char Letter(int facing) => facing switch
    {
        North => 'N', East => 'E', South => 'S', West => 'W', _ => '?'
    };
}
