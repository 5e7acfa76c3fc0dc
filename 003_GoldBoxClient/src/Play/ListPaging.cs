namespace GoldBox.Client.Play;

/// <summary>
/// Second and later pages of a list window.
/// </summary>
/// <param name="Next">The next page.</param>
/// <param name="Prev">The page before it.</param>
/// <param name="Rows">The page's length.</param>
/// <param name="WordsAt">Zero-based index within the PAGE of the last line that carries the page words.</param>
public sealed record ListPaging(string Next, string Prev, int Rows, int WordsAt);
