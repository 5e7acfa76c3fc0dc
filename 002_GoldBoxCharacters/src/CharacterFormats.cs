/*
 * Keeps the fixed list of three character codecs and finds one either by its format name or by the
 * byte length of one record.
 */
namespace GoldBox.Characters;

public static class CharacterFormats
{
    public static IReadOnlyList<ICharacterCodec> All { get; } =
    [
        new PorCharacterCodec(),
        new PorAmigaCharacterCodec(),
        new CotabCharacterCodec(),
    ];

    /// <summary>
    /// Searches All in order and throws, listing every known format, when no codec has this name.
    /// </summary>
    public static ICharacterCodec Get(string format) =>
        All.FirstOrDefault(c => c.Format == format)
        ?? throw new FormatException($"unknown character format '{format}' (known: {string.Join(", ", All.Select(c => c.Format))})");

    /// <summary>The codec a record of this size belongs to.</summary>
    public static ICharacterCodec? ByRecordSize(int length) => length switch
    {
        285 => Get("por-dos"),
        422 => Get("cotab-dos"),
        288 => Get("por-amiga"),
        _ => null,
    };
}
