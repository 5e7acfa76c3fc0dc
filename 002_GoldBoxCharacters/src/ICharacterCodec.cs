namespace GoldBox.Characters;

/// <summary>A game's character record codec: converts between the native character and CharacterDocument</summary>
public interface ICharacterCodec
{
    /// <summary>The format name rules use for this codec</summary>
    string Format { get; }

    /// <summary>The codec's stat/slot table</summary>
    string Table { get; }

    /// <summary>The character a native record decodes to</summary>
    CharacterDocument Decode(NativeCharacter native, string? id = null);

    /// <summary>The native character for a character document</summary>
    NativeCharacter Encode(CharacterDocument character);
}
