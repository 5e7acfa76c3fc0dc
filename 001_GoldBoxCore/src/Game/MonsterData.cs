namespace GoldBox.Core.Game;

using System.Collections.Generic;

/// <summary>
/// A shared monster's 64-byte record (DSL 0:7096, the ECL text's
/// files) with its own item and effect chains resolved (0xccbc).
/// </summary>
/// <param name="Record">Raw 64-byte record.</param>
/// <param name="Items">Per item link: its 40-byte record (empty for an empty link).</param>
/// <param name="Effects">Per weapon class: the magic-effect record (0xcf06): its ECL table byte first, then the signed damage modifier.</param>
public sealed record MonsterData(byte[] Record, IReadOnlyList<byte[]> Items, IReadOnlyList<byte[]> Effects);
