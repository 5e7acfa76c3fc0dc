namespace GoldBox.Core.Game;

using GoldBox.Core.Ecl;

/// <summary>
/// The icon editor opened from character management, one screenful
/// per engine function, all built from existing SelectMenu choices.
/// </summary>
public sealed class IconEditor
{
    public static readonly CreatureRef Head = CreatureField.IconHead;
    public static readonly CreatureRef Weapon = CreatureField.IconBody;
    public static readonly CreatureRef Size = CreatureField.IconSize;
    public static readonly CreatureRef Colours = CreatureField.IconColours;

    /// <summary>
    /// Values start at 1 because MenuLine multiplies them directly, so Main sits one line past
    /// MenuLines.
    /// </summary>
    public enum Menu
    {
        Main = 1, Parts = 2, Colours = 3, Size = 4, Step = 5,
        // The screens' names: the part wheels (head, weapon), the colour wheels and the new or
        // old size.
        PartWheels = Parts, PartWheels2 = Colours, NewOld = Size,
    }

    /// <summary>The number of heads offered.</summary>
    public const int HeadCount = 14;

    public const int WeaponCount = 32;

    /// <summary>
    /// The library's menu text, one line per screen: main, parts,
    /// colours, size, step.
    /// </summary>
    public const int MenuLines = 1983;

    /// <summary>
    /// Worked example: Main is at 1983 + 41 = 2024, and Step at 1983 + 205 = 2188.
    /// </summary>
    public const int MenuLineSize = 41;

    /// <summary>0x5e1f..0x5e25: four letters after "EDIT ICON 0".</summary>
    public const int ColourWordAt = 13;

    public const int ColourWordLength = 4;

    /// <summary>
    /// The menu text's offset for one screen.
    /// </summary>
    public static int MenuLine(Menu m) => MenuLines + (MenuLineSize * (int)m);

    public Menu State { get; private set; } = Menu.Main;

    /// <summary>
    /// The screen the step menu returns to.
    /// </summary>
    public Menu Parent { get; private set; } = Menu.Main;

    /// <summary>
    /// Which of the six colour bytes (1..6) the step menu is
    /// changing (0x5cb8). The default 1 runs once at startup before
    /// either screen changes it.
    /// </summary>
    public int ColourByte { get; private set; } = 1;

    private readonly EclCharacter _c;
    private byte _head;
    private byte _weapon;
    private byte _size;
    private readonly byte[] _colours = new byte[6];

    public IconEditor(EclCharacter c)
    {
        _c = c;
        // The snapshot taken here is what leaving the main menu restores.
        Restart();
    }

    /// <summary>Whether the high nibble is the one to change.</summary>
    public bool HighNibble { get; private set; }

    /// <summary>'H' or 'W' while stepping a part.</summary>
    public char Part { get; private set; }

    /// <summary>
    /// Whether the icon is at the large size, so the small one is on
    /// offer.
    /// </summary>
    public bool OffersSmall => _c[Size] == 2;

    /// <summary>
    /// Takes the character's current bytes as the new undo point and returns to the main screen.
    /// Parent, Part, HighNibble and ColourByte keep their values.
    /// </summary>
    public void Restart()
    {
        _head = _c[Head];
        _weapon = _c[Weapon];
        _size = _c[Size];
        for (var i = 0; i < 6; i++)
        {
            _colours[i] = _c[Colours + i];
        }

        State = Menu.Main;
    }

    private static bool IsExit(char k) => k is '\0' or 'E';

    /// <returns>True once the main menu is left, with every byte restored.</returns>
    public bool Key(char k)
    {
        switch (State)
        {
            case Menu.Main:
                // This is set on every main-menu key, so the undo-all check below fires only for
                // an exit key read here. Other keys are ignored.
                Parent = Menu.Main;
                switch (k)
                {
                    case 'P':
                        State = Menu.Parts;
                        break;
                    case '1' or '2':
                        State = Menu.Colours;
                        // '2' steps the high nibble and '1' the low one.
                        HighNibble = k == '2';
                        break;
                    case 'S':
                        State = Menu.Size;
                        break;
                }

                break;

            case Menu.Parts:
                Parent = Menu.Parts;
                if (IsExit(k))
                {
                    State = Menu.Main;
                }
                else
                {
                    // Any non-exit key is stored as the part, but Step acts only on 'H' and 'W'.
                    Part = k;
                    State = Menu.Step;
                }

                break;

            case Menu.Colours:
                Parent = Menu.Colours;
                // 'F' and 'H' share byte 4, and any other key, exits included, picks byte 1.
                ColourByte = k switch
                {
                    'W' => 6,
                    'B' => 1,
                    'F' or 'H' => 4,
                    'S' => 5,
                    'A' => 2,
                    'L' => 3,
                    _ => 1,
                };
                State = IsExit(k) ? Menu.Main : Menu.Step;
                break;

            case Menu.Size:
                // Size never sets Parent, which stays Main from the key that opened it. The
                // returns below skip the undo-all check, so leaving here undoes only the size. 'L'
                // and 'S' write the character at once.
                switch (k)
                {
                    case 'L':
                        _c[Size] = 2;
                        break;
                    case 'S':
                        _c[Size] = 1;
                        break;
                    case 'K':
                        _size = _c[Size];
                        State = Menu.Main;
                        return false;
                    case '\0' or 'E':
                        _c[Size] = _size;   // undo, no restart
                        State = Menu.Main;
                        return false;
                }

                break;

            case Menu.Step:
                Step(k);
                break;
        }

        // Leaving the main menu undoes everything.
        if (Parent == Menu.Main && IsExit(k))
        {
            // These restore the snapshots, which Keep in a sub-screen has already refreshed, so
            // kept edits survive.
            _c[Head] = _head;
            _c[Weapon] = _weapon;
            _c[Size] = _size;
            for (var i = 0; i < 6; i++)
            {
                _c[Colours + i] = _colours[i];
            }

            return true;
        }

        return false;
    }

    private void Step(char k)
    {
        if (Parent == Menu.Parts)
        {
            if (Part is not ('H' or 'W'))
            {
                State = Parent;
                return;
            }

            var field = Part == 'H' ? Head : Weapon;
            var count = Part == 'H' ? HeadCount : WeaponCount;
            switch (k)
            {
                case '\0':
                case 'E':
                    // Escape restores only the part being stepped.
                    _c[field] = Part == 'H' ? _head : _weapon;
                    State = Parent;
                    break;
                case 'N':
                    // Stepping wraps both ways: head 13 steps on to 0, and 0 steps back to 13.
                    _c[field] = (byte)(_c[field] < count - 1 ? _c[field] + 1 : 0);
                    break;
                case 'P':
                    _c[field] = (byte)(_c[field] > 0 ? _c[field] - 1 : count - 1);
                    break;
                case 'K':
                    // Keep refreshes the remembered value, so the
                    // next Escape keeps this too.
                    if (Part == 'H')
                    {
                        _head = _c[Head];
                    }
                    else
                    {
                        _weapon = _c[Weapon];
                    }

                    State = Parent;
                    break;
            }

            return;
        }

        if (Parent != Menu.Colours)
        {
            return;
        }

        // ColourByte 1..6 maps to colour offsets 0..5.
        var at = Colours + ColourByte - 1;
        var low = _c[at] & 0x0f;
        var high = _c[at] >> 4;
        switch (k)
        {
            case '\0':
            case 'E':
                // Escape and Keep act on all six colour bytes, not only the one being stepped.
                for (var i = 0; i < 6; i++)
                {
                    _c[Colours + i] = _colours[i];
                }

                State = Parent;
                break;
            case 'K':
                for (var i = 0; i < 6; i++)
                {
                    _colours[i] = _c[Colours + i];
                }

                State = Parent;
                break;
            case 'N':
                if (HighNibble)
                {
                    high = (high + 1) % 16;
                }
                else
                {
                    low = (low + 1) % 16;
                }

                // Only the chosen nibble changes, and the other is written back as it was read.
                _c[at] = (byte)((high << 4) | low);
                break;
            case 'P':
                if (HighNibble)
                {
                    // Masking wraps 0 back to 15, matching the % 16 on the way up.
                    high = (high - 1) & 0x0f;
                }
                else
                {
                    low = (low - 1) & 0x0f;
                }

                _c[at] = (byte)((high << 4) | low);
                break;
        }
    }
}
