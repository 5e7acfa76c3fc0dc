namespace GoldBox.Characters;

/// <summary>One character as it is stored on disk: its record and its item and effect records.</summary>
public sealed record NativeCharacter(byte[] Record, IReadOnlyList<byte[]> Items, IReadOnlyList<byte[]> Effects);
