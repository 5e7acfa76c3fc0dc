namespace GoldBox.Client.Screens;

/// THE START WORD, SET FROM THE CONTROLS SCREEN, WHERE A PAD PLAYER CAN PICK IT
/// WITHOUT A KEYBOARD.
///
/// IT IS READ AND WRITTEN THROUGH THESE TWO DELEGATES: THIS CLASS HOLDS NO
/// STATE OF ITS OWN.
public sealed class WordSetting
{
    private readonly Func<string?> @get;
    private readonly Action<string?> @set;

    /// <summary>
    /// VALUE CALLS THESE DELEGATES ON EVERY READ AND WRITE, SO NOTHING IS CACHED HERE.
    /// </summary>
    public WordSetting(Func<string?> get, Action<string?> set) { this.@get = get; this.@set = set; }

    /// NULL OR EMPTY BOTH MEAN NO WORD AT ALL.
    public string? Value { get => @get(); set => @set(value); }
}
