namespace GoldBox.Characters;

/// <summary>
/// The name fields of PoR's two record layouts: the Amiga name as a C string
/// with space stored as $FF, the DOS name as a length byte and its text.
/// </summary>
public static partial class PorAmigaLayout
{
    /// <summary>
    /// The character's name, read from the Amiga field with $FF shown as a
    /// space. Truncated to PoR's fifteen-character name.
    /// </summary>
    public static string AmigaName(byte[] r)
    {
        // Latin-1 maps each byte to one char, so $FF reads as 'ÿ' and cutting at fifteen chars
        // cuts at fifteen bytes.
        var s = CString(r, 0, NameField);
        return (s.Length > NameMax ? s[..NameMax] : s).Replace('ÿ', ' ');
    }

    /// <summary>
    /// The Amiga name field for a name: space is stored as $FF, the
    /// characters PoR's name boxes refuse are dropped, and lower-case
    /// letters are uppercased. At most fifteen characters are kept.
    /// </summary>
    public static byte[] AmigaNameBytes(string name)
    {
        var b = new List<byte>();
        // Characters Latin-1 cannot hold are encoded as '?', which the refused list then drops.
        foreach (var c in System.Text.Encoding.Latin1.GetBytes(name))
        {
            var a = c == ' ' ? (byte)0xff : c;
            if (".*,?/:;|".Contains((char)a)) continue;
            if (a is >= (byte)'a' and <= (byte)'z') a -= 0x20;
            b.Add(a);
            // Stopping at fifteen bytes leaves the field's sixteenth byte zero as the terminator.
            if (b.Count == NameMax) break;
        }
        return [.. b];
    }

    /// <summary>
    /// Set the name in the Amiga record's name field, unless it already
    /// reads as that name.
    /// </summary>
    public static void WriteAmigaName(byte[] r, string name)
    {
        // A name over fifteen characters never matches and is always rewritten; a match leaves the
        // stored bytes untouched.
        if (AmigaName(r) == name) return;
        var b = AmigaNameBytes(name);
        // Clearing the whole field stops a shorter name from leaving the old name's tail behind.
        r.AsSpan(0, NameField).Clear();
        b.CopyTo(r, 0);
    }

    /// <summary>
    /// The raw Amiga name field as a string, $FF left as it is.
    /// </summary>
    public static string RosterStem(byte[] amiga) => CString(amiga, 0, NameField);

    private static void WriteDosName(byte[] d, string name)
    {
        var bytes = System.Text.Encoding.Latin1.GetBytes(
            name.Length > NameMax ? name[..NameMax] : name);
        d.AsSpan(0, NameField).Clear();
        // One length byte plus at most fifteen bytes of text fills the sixteen-byte field.
        d[0] = (byte)bytes.Length;
        bytes.CopyTo(d, 1);
    }

    private static void WriteDosItemName(byte[] d, string name)
    {
        var bytes = System.Text.Encoding.Latin1.GetBytes(name.Length > 40 ? name[..40] : name);
        d[0] = (byte)bytes.Length;
        bytes.CopyTo(d, 1);
    }

    private static string CString(byte[] b, int at, int max)
    {
        var n = 0;
        while (n < max && at + n < b.Length && b[at + n] != 0) n++;
        return System.Text.Encoding.Latin1.GetString(b, at, n);
    }
}
