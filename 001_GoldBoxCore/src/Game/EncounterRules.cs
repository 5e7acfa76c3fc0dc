using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// Encounter rules.
/// </summary>
/// <remarks>
/// All the functions here are pure: they neither show anything on screen nor
/// take input. The game module shows the results. The player chooses an action
/// from an encounter menu (EncounterMenuKind / EncounterChoice), which decides
/// the encounter's result (EncounterResult) through Resolve.
/// </remarks>
public static class EncounterRules
{
    /// <summary>Effect that doubles movement.</summary>
    public const byte EffectDoubleMove = 39;

    /// <summary>Effect that halves movement.</summary>
    public const byte EffectHalveMove = 42;

    /// <summary>Creature field for movement.</summary>
    public static readonly CreatureRef MovementOffset = CreatureField.Movement;

    /// <summary>
    /// Counts how many squares in front of the party are free of walls, up to 2.
    /// </summary>
    /// <remarks>
    /// Outdoors the view distance is always 2. x and y are the party's current
    /// location.
    /// </remarks>
    public static int ViewDistance(IWallMap map, bool outdoors, int x, int y, int facing, int block)
    {
        if (outdoors)
        {
            return 2;
        }

        var d = 0;
        while (d < 2)
        {
            // The wall is checked on the current square's side before the step. A wall on the
            // party's own square in front gives 0, and one on the next square gives 1.
            if (WallAt(map, x, y, facing, block) != 0)
            {
                break;
            }

            d++;
            // Odd facings leave the position unchanged. WallAt returns 0 for them, so the count
            // still reaches 2.
            switch (facing)
            {
                case 0: y--; break;
                case 2: x++; break;
                case 4: y++; break;
                case 6: x--; break;
            }
        }

        return d;
    }

    /// <summary>
    /// The type of wall on a square's side in the direction the party faces.
    /// </summary>
    /// <remarks>
    /// Coordinates are taken as signed bytes. Off the map, blocks 0 and 10 have
    /// no wall; elsewhere the coordinates wrap around. Only the four facings
    /// 0, 2, 4 and 6 have walls.
    /// </remarks>
    public static int WallAt(IWallMap map, int x, int y, int face, int block)
    {
        // Going through byte and then sbyte turns 255 into -1 and 200 into -56, so a step off the
        // low edge counts as negative.
        x = unchecked((sbyte)(byte)x);
        y = unchecked((sbyte)(byte)y);
        if ((x < 0 || x > 15 || y < 0 || y > 15) && (block == 0 || block == 10))
        {
            return 0;
        }

        // The wrap is not modular. Any x above 15 becomes 0 and any negative x becomes 15, so -1
        // and -3 both map to 15.
        if (x > 15)
        {
            x = 0;
        }

        if (x < 0)
        {
            x = 15;
        }

        if (y > 15)
        {
            y = 0;
        }

        if (y < 0)
        {
            y = 15;
        }

        if (face is not (0 or 2 or 4 or 6))
        {
            return 0;
        }

        // A null map means no wall.
        return map?.WallType(x, y, face) ?? 0;
    }

    /// <summary>
    /// The party's fastest and slowest movement at the encounter.
    /// </summary>
    /// <remarks>
    /// Doubled and halved movement effects are applied to each member; both
    /// values start from the first member's unadjusted movement. An empty list
    /// gives (0, 0).
    /// </remarks>
    public static (byte FastestMove, byte SlowestMove) PartySpeed(
        IReadOnlyList<EclCharacter> list)
    {
        if (list.Count == 0)
        {
            return (0, 0);
        }

        // Fastest and slowest both start from the first member's raw movement, so a lone member
        // with movement 12 under the halving effect gives (12, 6).
        var speed = list[0][MovementOffset];
        var slowest = speed;
        foreach (var cr in list)
        {
            var move = cr[MovementOffset];
            // When a member has both effects, only the doubling is applied.
            if (cr.HasEffect(EffectDoubleMove))
            {
                move <<= 1;
            }
            else if (cr.HasEffect(EffectHalveMove))
            {
                move >>= 1;
            }

            if (move > speed)
            {
                speed = move;
            }

            if (move < slowest)
            {
                slowest = move;
            }
        }

        return (speed, slowest);
    }

    /// <summary>
    /// Picks the encounter text for the distance.
    /// </summary>
    /// <remarks>
    /// The distance's own text comes first, otherwise the following ones in turn.
    /// Null when all three are empty, the distance is out of range or there are
    /// fewer than three texts.
    /// </remarks>
    public static string PickText(IReadOnlyList<string> texts, int distance)
    {
        if (distance is < 0 || distance > 2 || texts.Count < 3)
        {
            return null;
        }

        for (var i = 0; i < 3; i++)
        {
            // The choice wraps through the three texts: distance 2 tries text 2, then 0, then 1.
            var text = texts[(distance + i) % 3];
            if (text.Length > 0)
            {
                return text;
            }
        }

        return null;
    }

    /// <summary>The encounter menu's kind.</summary>
    public static EncounterMenuKind MenuKind(int distance, bool outdoors)
    {
        return distance == 0 || outdoors
            ? EncounterMenuKind.CombatWaitFleeParley
            : EncounterMenuKind.CombatWaitFleeAdvance;
    }

    /// <summary>The encounter menu's item index as a choice, according to the kind.</summary>
    public static EncounterChoice Choice(int menuIndex, EncounterMenuKind kind)
    {
        // On the parley menu the fourth item is Parley.
        if (menuIndex == 3 && kind == EncounterMenuKind.CombatWaitFleeParley)
        {
            return EncounterChoice.Parley;
        }

        // Other indices map straight to EncounterChoice's numeric values, so the menu's item order
        // has to match the enum.
        return (EncounterChoice)menuIndex;
    }

    /// <summary>
    /// The encounter's resolution, from the reaction rolled, the player's choice,
    /// distance and the parties' speeds.
    /// </summary>
    public static EncounterStep Resolve(int reaction, EncounterChoice choice,
        int distance, byte fastest, byte slowest, byte move1, byte move2)
    {
        var combat = new EncounterStep(EncounterResult.Combat, false, false, null);
        var flee = new EncounterStep(EncounterResult.Flee, false, false, null);
        var parley = new EncounterStep(EncounterResult.Parley, false, false, null);
        var close = new EncounterStep(null, true, true, null);
        var bothWait = new EncounterStep(null, true, false, EncounterMessage.BothSidesWait);

        // Approach when there's distance; when adjacent, both sides wait or parley.
        EncounterStep CloseOrWait() => distance == 0 ? bothWait : close;

        // This is the same rule as CloseOrWait, but adjacent sides parley instead of waiting.
        EncounterStep CloseOrParley() => distance == 0 ? parley : close;

        // The monsters flee.
        var hostileFlee = new EncounterStep(EncounterResult.MonstersAgent,
            false, false, EncounterMessage.MonstersFlee);

        // Under reaction 0 the party fights unless it chose to flee and its slowest reaches move1.
        // Under reaction 2 the monsters flee unless the party attacks and its fastest reaches
        // move2. A reaction outside 0..4 gives a step with no result and both flags false.
        return reaction switch
        {
            0 => choice == EncounterChoice.Flee && slowest >= move1
                ? flee
                : combat,
            1 => choice switch
            {
                EncounterChoice.Combat => combat,
                EncounterChoice.Wait => bothWait,
                EncounterChoice.Flee => flee,
                EncounterChoice.Advance => CloseOrWait(),
                _ => CloseOrParley(),
            },
            2 => choice == EncounterChoice.Combat && move2 <= fastest
                ? combat
                : hostileFlee,
            3 => choice switch
            {
                EncounterChoice.Combat => combat,
                EncounterChoice.Flee => flee,
                EncounterChoice.Parley => CloseOrParley(),
                _ => CloseOrWait(),
            },
            4 => choice switch
            {
                EncounterChoice.Combat => combat,
                EncounterChoice.Flee => flee,
                _ => CloseOrParley(),
            },
            _ => new EncounterStep(null, false, false, null),
        };
    }

    /// <summary>
    /// Monster icon's colour byte: r + 8 in the high nibble, r in the low one.
    /// </summary>
    public static byte IconColour(int r) => unchecked((byte)((r + 8) * 0x10 + r));

    /// <summary>
    /// Rolls a random encounter item's type.
    /// </summary>
    /// <remarks>
    /// roll(n) gives a random number in the range 0..n-1. A first roll of 60 or
    /// less picks from a second table; when that roll hits no entry, the
    /// previous type is returned.
    /// </remarks>
    public static byte RandomItemType(System.Func<int, int> roll, byte previous)
    {
        // Turns the 0-based roll into 1..sides.
        int D(int sides) => roll(sides) + 1;
        // D(100) gives 1..100, so each point is 1%. That is 60% for the second table, 25% for
        // 0x3D, 7% for 0x3E, 6% for the sixteen-sided table and 2% for 0x45.
        var r = D(100);
        if (r <= 60)
        {
            var w = D(100);
            // 45 is replaced by 59.
            if ((w is >= 1 and <= 47 or >= 50 and <= 59))
            {
                return (byte)(w == 45 ? 0x3B : w);
            }

            if (w is >= 60 and <= 90)
            {
                // On D(10), 1 to 4 is 40%, 5 to 7 is 30%, and 8, 9 and 10 are 10% each.
                return D(10) switch
                {
                    <= 4 => 0x24,
                    <= 7 => 0x23,
                    8 => 0x22,
                    9 => 0x25,
                    _ => 0x26,
                };
            }

            if (w is >= 91 and <= 94)
            {
                return 0x49;
            }

            if (w is >= 95 and <= 97)
            {
                return 0x5D;
            }

            // This covers 98 to 100.
            if (w >= 98)
            {
                return 0x4D;
            }

            // This is reached only when w is 48 or 49.
            return previous;
        }

        if (r <= 85)
        {
            return 0x3D;
        }

        if (r <= 92)
        {
            return 0x3E;
        }

        if (r <= 98)
        {
            // Out of 16, the first entry gets 7 chances, the second, fourth and fifth get 2 each,
            // and the rest get 1 each.
            return D(16) switch
            {
                <= 7 => 0x47,
                <= 9 => 0x46,
                10 => 0x54,
                <= 12 => 0x4E,
                <= 14 => 0x4F,
                15 => 0x5C,
                _ => 0x43,
            };
        }

        return 0x45;
    }
}
