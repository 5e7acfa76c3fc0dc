using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>Ch28, ic_manual's keys: MoveMan (openwindow.c:979) answers get_dir_keypad
/// with 0-7, and <c>'t'</c>/<c>'T'</c> with target_update(1) → 9. A far emitter's 255 and
/// a move's 254 are refused (the loops just ask again); Esc is the
/// get_dir_keypad(...,specials,2,"Que") slot. AltX sits in the input queue (getch →
/// do_alt_x), so MenuController handles it before the reader deals a Horizontal.</summary>
public readonly record struct ManualInput(int Direction)
{
    /// <summary>broadcast_spell_effect_on_direction_or_target_or_area (openwindow.c:223):
    /// the caster's spot, 'k'/'K' stepping with board_max_x_used.</summary>
    public static readonly ManualInput Center = new(8);
    /// <summary>'t'/'T': the creature under the cursor, if any may be targeted.</summary>
    public static readonly ManualInput Target = new(-1);
    /// <summary>Esc: ic_manual's 'error_no_line'.</summary>
    public static readonly ManualInput Exit = new(-2);

    /// <summary>0-7 are directions; bit 65536 was stripped before the spell arguments.</summary>
    public bool IsDirection => Direction is >= 0 and <= 7;
}

/// <summary>Ch28, what ic_manual draws each move (openwindow.c:927/979): the target cell
/// inverted, the creature named, and "target distance - N / spell range - N feet". Everything
/// ic_manual decides by target_update(0) is here; a pick returns through
/// <see cref="ManualResult.Ready"/>.</summary>
public sealed record ManualView(
    int X,
    int Y,
    EclCharacter? Creature,
    int Distance,
    int Range,
    bool TargetOffered,
    bool Attack)
{
    /// <summary>
    /// This defaults to true when it is not set in an initializer. Only views that set it to false
    /// report the line as not reached.
    /// </summary>
    public bool LineReached { get; init; } = true;
}

/// <summary>ic_controller's move input (openwindow.c:960): '4'-'9' is a direction,
/// keypad <c>+</c>/<c>Esc</c> ends the movement, and a description screen's <c>-</c> is the
/// same exit.</summary>
public readonly record struct MoveInput(int Direction)
{
    /// <summary>Keypad +: ic_check_index_or_negative returns -1.</summary>
    public static readonly MoveInput Return = new(-1);
    /// <summary>Esc and keypad -: ic_check_index_or_negative returns -2, error_no_line.</summary>
    public static readonly MoveInput Escape = new(-2);

    /// <summary>0-7 are directions; mkeys only ever sees the keypad's own 0-9.</summary>
    public bool IsDirection => Direction is >= 0 and <= 7;
}
