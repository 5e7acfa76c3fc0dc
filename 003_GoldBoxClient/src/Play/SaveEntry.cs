namespace GoldBox.Client.Play;

/// <summary>One parsed save-book row's data.</summary>
/// <param name="Note">The save's note, if any.</param>
/// <param name="Number">The save book's number.</param>
public sealed record SaveEntry(char Slot, string Path, string Area, string Time, System.DateTime Written,
    string Note = null, int Number = 0)
{
    /// <summary>The row text the book prints.</summary>
    public string Row => $"{SaveBook.Label(Slot, Number),-2} {Area,-19} {Time}";
}
