namespace GoldBox.Client.Screens;

/// <summary>Word-wrapping for the screens' longer texts.</summary>
public static class TextWrap
{
    /// <summary>The text in upper case, broken at spaces into lines of at most
    /// <paramref name="width"/> characters; a word longer than a line is split hard. The same
    /// wrap as the setup screen's.</summary>
    public static IReadOnlyList<string> Lines(string text, int width) => SetupScreen.Wrap(text, width);
}
