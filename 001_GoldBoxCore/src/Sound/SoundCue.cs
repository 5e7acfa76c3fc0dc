namespace GoldBox.Core.Sound;

/// <summary>
/// The game's sound cues. Each value is the cue's slot in the sixteen-word cue table: on the PC
/// slot n sends cue word n to the driver (slot 0 holds 255, which silences the tune, and slots 3
/// on play tunes 1 to 13), and on the Amiga slots 3 to 13 pick the image's effects. The ECL's
/// sound call names its cue by this number (8 and 10). Where the rules and the screens call one
/// cue by two names, the second name is an alias of the first.
/// </summary>
public enum SoundCue
{
    /// <summary>The slot that silences the tune; on the Amiga it stops the song.</summary>
    Beep = 0,
    /// <summary>A step, or a turn, of the party or of a combatant.</summary>
    Step = 3,
    /// <summary>An attack that lands.</summary>
    Impact = 4,
    /// <summary>The screens' name for <see cref="Impact"/>: damage shown on a hit.</summary>
    Hit = Impact,
    /// <summary>The hit sound for a character who bleeds out of play.</summary>
    CharacterHit = Impact,
    /// <summary>An attack round with no hit.</summary>
    Miss = 5,
    /// <summary>A combatant going down.</summary>
    Body = 6,
    /// <summary>The screens' name for <see cref="Body"/>, played when the front end draws the fall.</summary>
    Downed = Body,
    /// <summary>A missile leaving the attacker.</summary>
    MissileOut = 7,
    /// <summary>The wheel of a game of chance coming to rest (the ECL sound call's cue 8).</summary>
    WheelSettle = 8,
    /// <summary>A missile arriving at the defender.</summary>
    MissileIn = 9,
    /// <summary>A prize won (the ECL sound call's cue 10).</summary>
    AwardWin = 10,
    /// <summary>A spell cast at a target.</summary>
    Cast = 11,
    /// <summary>The fireball's flight.</summary>
    Fireball = 12,
    /// <summary>The lightning bolt's flight.</summary>
    LightningBolt = 13,
    /// <summary>A spell's effect taking hold of a combatant.</summary>
    SpellHit = 14,
    /// <summary>The party walking into a wall or a door that does not open.</summary>
    Bump = 15,
}
