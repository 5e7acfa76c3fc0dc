using System.Globalization;

namespace GoldBox.Data.Por.Dosbox;

/// <summary>
/// One interpreter step as printed by the breakpoint dump: <c>E PPPP OO FF SS DD</c>,
/// the running block's PC, the opcode, the six flags, then the script block and disk
/// now in effect.
/// </summary>
public readonly record struct E9TraceLine(ushort Pc, byte Op, byte Flags, short Script = -1, short Disk = -1)
{
    /// <summary>
    /// The short form is used when Script is -1, so a format-1 line prints as it was read.
    /// </summary>
    public override string ToString() => Script >= 0
        ? $"E {Pc:X4} {Op:X2} {Flags:X2} {Script:X2} {Disk:X2}"
        : $"E {Pc:X4} {Op:X2} {Flags:X2}";

    /// <summary>The six flags as 0/1 characters, lowest bit first.</summary>
    public string FlagString
    {
        get
        {
            var s = new char[6];
            for (var i = 0; i < 6; i++)
            {
                // Bit i becomes character i: Flags 0x05 gives "101000".
                s[i] = ((Flags >> i) & 1) != 0 ? '1' : '0';
            }

            return new string(s);
        }
    }

    /// <summary>
    /// f[i] sets bit i. An array shorter than six throws.
    /// </summary>
    public static byte PackFlags(bool[] f)
    {
        var v = 0;
        for (var i = 0; i < 6; i++)
        {
            if (f[i])
            {
                v |= 1 << i;
            }
        }

        return (byte)v;
    }

    public static List<E9TraceLine> ReadFile(string path)
    {
        var result = new List<E9TraceLine>();
        foreach (var raw in File.ReadLines(path))
        {
            // Lines without "E " or with too few fields are skipped, but a field that isn't hex
            // throws.
            if (Parse(raw) is { } t)
            {
                result.Add(t);
            }
        }

        return result;
    }

    /// <summary>Format 1 (PC OP FLAGS) or 2 (PC OP FLAGS SCRIPT DISK); null for a line without "E " or with too few fields.</summary>
    public static E9TraceLine? Parse(string raw)
    {
        static byte B(string x) => byte.Parse(x, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        var body = raw.Trim();
        // The first "E " anywhere in the line starts the fields, so any prefix before it is
        // ignored.
        var e = body.IndexOf("E ", StringComparison.Ordinal);
        if (e < 0)
        {
            return null;
        }

        var p = body[(e + 2)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (p.Length < 3)
        {
            return null;
        }

        var pc = ushort.Parse(p[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // Script and disk need both fields: a four-field line counts as format 1. Each is read as
        // a byte, so it lies in 0–255.
        return new E9TraceLine(pc, B(p[1]), B(p[2]), p.Length >= 5 ? B(p[3]) : (short)-1, p.Length >= 5 ? B(p[4]) : (short)-1);
    }
}
