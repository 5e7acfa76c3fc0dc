using System;
using System.Collections.Generic;

namespace GoldBox.Core.Game;

/// <summary>
/// The message-name tables AffectCreatureAI's own target checks read, one list per race the encounter holds: monsters of each race the power word would not fell, and the race-text fragments the wall of iron's own message text recognizes a monster's name by (p4 AffectCreatureAI 1717A and 17289; ShowWallOfIron 12F59).
/// </summary>
public sealed class EffectNameTables
{
    /// <summary>Gnome-targeted names for the charm's primary-target check (p4 -17BEE 14044).</summary>
    public IReadOnlyList<byte[]> GnomeFoes { get; init; } = Array.Empty<byte[]>();
    /// <summary>Dwarf-targeted names (p4 -17BEE 1410F).</summary>
    public IReadOnlyList<byte[]> DwarfFoes { get; init; } = Array.Empty<byte[]>();
    /// <summary>Giant-targeted names (p4 -17BEE 142C3).</summary>
    public IReadOnlyList<byte[]> GiantFoes { get; init; } = Array.Empty<byte[]>();
    /// <summary>The charm's secondary-target list, the gnomish defenses (p4 -17BEE 1458D).</summary>
    public IReadOnlyList<byte[]> GnomeDefenseFoes { get; init; } = Array.Empty<byte[]>();
}
