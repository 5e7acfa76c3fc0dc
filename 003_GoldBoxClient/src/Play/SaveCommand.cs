namespace GoldBox.Client.Play;

/// <summary>Adds the SAVE command to a menu line when saving anywhere is on.</summary>
public static class SaveCommand
{
    /// <summary>
    /// The fit check counts each word plus a space, then SAVE's four letters, against forty
    /// columns.
    /// </summary>
    public const string Word = "SAVE";

    /// <summary>The line with <see cref="Word"/> appended, unless saving anywhere is off or the
    /// command would not fit in forty columns.</summary>
    public static string[] Line(string[] words, ClientPlayer player) =>
        player.SaveAnywhereOn
        && words.Sum(w => w.Length + 1) + Word.Length <= 40
            ? [.. words, Word]
            : words;
}
