namespace GoldBox.Client.Input;

/// <summary>The MS-DOS keyboard interface's (IBM BIOS scan codes) view of the keyboard
/// bindings' key names.</summary>
public static class DosKeys
{
    /// <summary>
    /// The character and base scan code MS-DOS reports for a key name - the key with
    /// no shift modifier, letters in lowercase. A Ctrl+ or Alt+ prefix asks for the
    /// letter's control or alt code instead: Ctrl+ leaves the ASCII control character
    /// (Ctrl+X: 0x18), Alt+ leaves zero there (Alt+X: 0, 45). Both prefixes together,
    /// or a prefix on anything but A-Z, give null.
    /// </summary>
    public static (byte Character, byte Scan)? Of(string name)
    {
        // Prefixes may come in either order and repeat: Alt+Alt+X reads as Alt+X, and Ctrl+Alt+X
        // sets both and is refused below.
        bool alt = false, ctrl = false;
        while (true)
        {
            if (name.StartsWith("Alt+", StringComparison.Ordinal)) { alt = true; name = name[4..]; }
            else if (name.StartsWith("Ctrl+", StringComparison.Ordinal)) { ctrl = true; name = name[5..]; }
            else break;
        }
        if (alt && ctrl) return null;
        if (name.Length == 1 && name[0] is >= 'A' and <= 'Z')
        {
            byte scan = LetterScan[name[0] - 'A'];
            // Q gives ('q', 16), and Ctrl+C gives (3, 46), the control character being the
            // letter's place in the alphabet.
            return alt ? ((byte)0, scan) : ctrl ? ((byte)(name[0] - 'A' + 1), scan) : ((byte)char.ToLowerInvariant(name[0]), scan);
        }
        // A prefix left on anything but a letter is refused here.
        if (alt || ctrl) return null;
        // The numeral row's scan codes run 2 to 10 for 1 to 9 and 11 for 0, so D5 gives ('5', 6)
        // and D0 gives ('0', 11).
        if (name.Length == 2 && name[0] == 'D' && char.IsAsciiDigit(name[1])) return ((byte)name[1], (byte)(name[1] == '0' ? 11 : name[1] - '0' + 1));
        // Keypad digits carry their digit with scan code zero.
        if (name.StartsWith("NumPad", StringComparison.Ordinal) && name.Length == 7 && char.IsAsciiDigit(name[6])) return ((byte)name[6], (byte)0);
        if (Extended.TryGetValue(name, out byte e)) return ((byte)0, e);
        if (Plain.TryGetValue(name, out char c)) return ((byte)c, (byte)0);
        return null;
    }

    /// <summary>
    /// The key name for a keyboard character the way this game's bindings spell it:
    /// letters of either case as their capital key names, the digits as their D keys,
    /// other characters as the first key name that produces them. Null for a byte no
    /// key produces.
    /// </summary>
    public static string OfCharacter(byte c) => (char)c switch
    {
        >= 'a' and <= 'z' or >= 'A' and <= 'Z' => char.ToUpperInvariant((char)c).ToString(),
        >= '0' and <= '9' => $"D{(char)c}",
        _ => Plain.FirstOrDefault(k => k.Value == c).Key,
    };

    /// <summary>
    /// The code a key gives when picking a party member: the numeral row and the
    /// keypad digits give 79 for 1, 71 for 7 and 0 otherwise, OemPipe gives 55, and
    /// any other extended key its scan code, except the cursor keys, which give null.
    /// </summary>
    public static byte? MemberPick(string name)
    {
        string n = name;
        if (n.StartsWith("NumPad", StringComparison.Ordinal) && n.Length == 7 && char.IsAsciiDigit(n[6])) n = "D" + n[6];
        // Only 1-9 count here. D0 and NumPad0 fall through and end null, since their character is
        // nonzero.
        if (n.Length == 2 && n[0] == 'D' && n[1] is >= '1' and <= '9') return n[1] switch
        {
            '1' => (byte)79, '7' => (byte)71, _ => (byte)0,
        };
        if (n == "OemPipe") return 0x37;
        // Character zero marks an extended key or an Alt+ letter, so Alt+X gives 45. The excluded
        // codes are Home, Up, Left, Right, End and Down from the table below.
        if (Of(name) is { Character: 0, Scan: var scan } && scan is not (71 or 72 or 75 or 77 or 79 or 80)) return scan;
        return null;
    }

    /// <summary>
    /// The scan code of a key that produces no character, null for any other key.
    /// With shift held, F1-F10 map onto the next ten codes.
    /// </summary>
    public static byte? ExtendedScan(string name, bool shift) => Of(name) is { Character: 0, Scan: var scan } ? shift && scan is >= 59 and <= 68 && !name.StartsWith("Alt+", StringComparison.Ordinal) ? (byte)(scan - 59 + 84) : scan : null;

    /// <summary>
    /// The scan code a key gives in a keypad menu: the numeral row and the keypad
    /// digits 1-9 as the cursor pad's codes, OemPipe as 55, any other key its
    /// extended scan code.
    /// </summary>
    public static byte? KeypadMenuScan(string name, bool shift)
    {
        string n = name;
        if (n.StartsWith("NumPad", StringComparison.Ordinal) && n.Length == 7 && char.IsAsciiDigit(n[6])) n = "D" + n[6];
        // D8 gives CursorPad[7], which is 72, the same code as Up.
        if (n.Length == 2 && n[0] == 'D' && n[1] is >= '1' and <= '9') return CursorPad[n[1] - '1'];
        // Anything else goes through ExtendedScan, so shift moves F1 to 84 and an Alt+ letter
        // gives its letter code.
        return n == "OemPipe" ? (byte)55 : ExtendedScan(name, shift);
    }

    /// <summary>
    /// The cursor-pad scan code for a new keyboard input on the numeral row or the
    /// keypad (digits 1-9), null when shift is held or for any other input.
    /// </summary>
    public static byte? KeypadFlagCode(ActionInput input)
    {
        // Any device other than the keyboard, or shift held, gives null.
        if (input.NewInput is not (InputDevice.Keyboard, string k) || input.NewShiftHeld) return null;
        // Keypad names are rewritten to the numeral row's spelling before the 1-9 test.
        if (k.StartsWith("NumPad", StringComparison.Ordinal) && k.Length == 7) k = "D" + k[6];
        return k.Length == 2 && k[0] == 'D' && k[1] is >= '1' and <= '9' ? CursorPad[k[1] - '1'] : null;
    }

    /// <summary>
    /// The character a key names, or null when the key is not a printable character:
    /// letters as their capitals, the marks shift puts on the digit and punctuation
    /// keys when shift is held, otherwise the digits and the unshifted punctuation.
    /// </summary>
    public static char? Printable(string name, bool shift) => name.Length == 1 && name[0] is >= 'A' and <= 'Z' ? name[0] : shift && ShiftedPlain.TryGetValue(name, out char s) ? s : name.Length == 2 && name[0] == 'D' && char.IsAsciiDigit(name[1]) ? name[1] : name.StartsWith("NumPad", StringComparison.Ordinal) && name.Length == 7 && char.IsAsciiDigit(name[6]) ? name[6] : Plain.TryGetValue(name, out char c) && c >= ' ' ? c : null;

    /// <summary>The key name for a scan code: the extended keys' names, 'Alt+'
    /// and the capital letter for the letter row's codes, or null for any other
    /// code.</summary>
    public static string OfScan(byte scan)
    {
        // FirstOrDefault yields a pair with a null key when no code matches, which the string
        // pattern rejects, so the search moves on to the letters.
        if (Extended.FirstOrDefault(k => k.Value == scan) is (string n, byte)) return n;
        int letter = Array.IndexOf(LetterScan, scan);
        // Scan 45 gives Alt+X, which Of turns back into (0, 45).
        return letter < 0 ? null : $"Alt+{(char)('A' + letter)}";
    }

    // BIOS scan codes of the letters A to Z: the base code an alt combination
    // carries alone.
    private static readonly byte[] LetterScan =
    [30, 48, 46, 32, 18, 33, 34, 35, 23, 36, 37, 38, 50, 49, 24, 25, 16, 19, 31, 20, 22, 47, 17, 45, 21, 44];

    // The base scan codes for the keys that cannot carry a printable character -
    // the arrows, Home/End/Page, Ins/Del, and F1-F10 - taken from the IBM BIOS key
    // codes.
    private static readonly Dictionary<string, byte> Extended = new()
    {
        ["Up"] = 72, ["Down"] = 80, ["Left"] = 75, ["Right"] = 77,
        ["Home"] = 71, ["End"] = 79, ["PageUp"] = 73, ["PageDown"] = 81,
        ["Insert"] = 82, ["Delete"] = 83,
        ["F1"] = 59, ["F2"] = 60, ["F3"] = 61, ["F4"] = 62, ["F5"] = 63,
        ["F6"] = 64, ["F7"] = 65, ["F8"] = 66, ["F9"] = 67, ["F10"] = 68,
    };

    // The character each of these keys produces without shift.
    private static readonly Dictionary<string, char> Plain = new()
    {
        ["Space"] = ' ', ["Enter"] = '\r', ["Escape"] = '\x1B', ["Back"] = '\b',
        ["Tab"] = '\t',
        ["OemMinus"] = '-', ["OemPlus"] = '=', ["OemComma"] = ',', ["OemPeriod"] = '.',
        ["OemQuestion"] = '/', ["OemSemicolon"] = ';', ["OemQuotes"] = '\'',
        ["OemOpenBrackets"] = '[', ["OemCloseBrackets"] = ']', ["OemPipe"] = '\\',
        ["OemTilde"] = '`',
        ["Add"] = '+', ["Subtract"] = '-', ["Multiply"] = '*', ["Divide"] = '/',
        ["Decimal"] = '.',
    };

    // The scan codes given for the digits 1 to 9.
    private static readonly byte[] CursorPad = [79, 80, 81, 75, 76, 77, 71, 72, 73];

    // The character each of these keys produces with shift held.
    private static readonly Dictionary<string, char> ShiftedPlain = new()
    {
        ["D1"] = '!', ["D2"] = '@', ["D3"] = '#', ["D4"] = '$', ["D5"] = '%',
        ["D6"] = '^', ["D7"] = '&', ["D8"] = '*', ["D9"] = '(', ["D0"] = ')',
        ["OemMinus"] = '_', ["OemPlus"] = '+', ["OemComma"] = '<', ["OemPeriod"] = '>',
        ["OemQuestion"] = '?', ["OemSemicolon"] = ':', ["OemQuotes"] = '"',
        ["OemOpenBrackets"] = '{', ["OemCloseBrackets"] = '}', ["OemPipe"] = '|',
        ["OemTilde"] = '~',
    };
}
