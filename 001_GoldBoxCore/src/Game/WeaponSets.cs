using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The weapon sets a character's marks (<see cref="WeaponSetMarks"/>) make: a melee weapon
/// with its shield, and a missile weapon. The fight menu offers FIRE for the missile set and
/// swaps to the melee set when a missile weapon in hand meets a foe at arm's length.
/// </summary>
public sealed class WeaponSets(WeaponSetMarks marks)
{
    /// <summary>Ready's handler hook, as the monsters' own (<see cref="MonsterAi.ItemHandler"/>).</summary>
    public Action<EclCharacter, byte[], bool>? ItemHandler { get; set; }

    /// <summary>A refused ready, with the item it names.</summary>
    public Action<EclCharacter, ItemNotice, byte[]>? Notice { get; set; }

    /// <summary>The character's panel after a swap.</summary>
    public Action<EclCharacter>? PanelRedrawn { get; set; }

    /// <summary>The weapon in hand shoots and cannot strike a neighbour (a bow, not a dagger).</summary>
    public static bool MissileInHand(BaseItemTable items, EclCharacter c)
        => FightRules.HasRangedWeapon(c, items) && !FightRules.HasThrowableWeapon(c, items);

    /// <summary>A weapon (slot 0) that reaches a neighbour: no range, or thrown (flags 16 and 4).</summary>
    public static bool CanStrikeAdjacent(BaseItemTable types, byte[] item)
    {
        int type = item[46];
        return types[type, BaseItemTable.Slot] == 0
               && (types[type, BaseItemTable.Range] <= 1 || (types[type, BaseItemTable.Flags] & 20) == 20);
    }

    /// <summary>
    /// The marked items still carried: a melee mark on a weapon that reaches a neighbour, a
    /// missile mark (else the melee weapon when it also has range), and the shield or off-hand
    /// item.
    /// </summary>
    public (byte[]? Melee, byte[]? Missile, byte[]? Shield) Sets(BaseItemTable types, EclCharacter c)
    {
        var melee = marks.Marked(c, WeaponRole.Melee);
        if (melee != null && !CanStrikeAdjacent(types, melee)) melee = null;
        var missile = marks.Marked(c, WeaponRole.Missile)
                      ?? (melee != null && types[melee[46], BaseItemTable.Range] > 1 ? melee : null);
        var shield = marks.Marked(c, WeaponRole.Shield) ?? marks.Marked(c, WeaponRole.Versatile);
        return (melee, missile, shield);
    }

    /// <summary>FIRE is offered for a missile set that is not in hand yet.</summary>
    public bool FireOffered(Fight fight, EclCharacter c)
        => Sets(fight.Items, c).Missile is { } missile && missile[ItemCommands.Readied] == 0;

    /// <summary>Puts the missile set in hand; false when there is none or a ready is refused.</summary>
    public bool ReadyMissile(Fight fight, EclCharacter c)
    {
        var missile = Sets(fight.Items, c).Missile;
        if (missile == null) return false;
        if (missile[ItemCommands.Readied] != 0) return true;
        var worn = FightRules.Equipment(c, fight.Items);
        if (worn[FightRules.SlotWeapon] is { } weapon && !Put(fight, c, weapon)) return false;
        // A two-handed missile weapon sends the off-hand item back to the pack.
        if (c[ItemCommands.HandsUsed] + fight.Items[missile[46], 1] > 2 && worn[1] is { } offhand
            && !Put(fight, c, offhand)) return false;
        bool ready = Put(fight, c, missile);
        PanelRedrawn?.Invoke(c);
        return ready;
    }

    /// <summary>Puts the melee set in hand, with its shield while a hand is free.</summary>
    public void ReadyMelee(Fight fight, EclCharacter c)
    {
        var (melee, _, shield) = Sets(fight.Items, c);
        if (melee == null || melee[ItemCommands.Readied] != 0) return;
        if (FightRules.Equipment(c, fight.Items)[FightRules.SlotWeapon] is { } weapon && !Put(fight, c, weapon)) return;
        if (Put(fight, c, melee) && shield != null && shield[ItemCommands.Readied] == 0
            && c[ItemCommands.HandsUsed] + fight.Items[shield[46], 1] <= 2)
            Put(fight, c, shield);
        PanelRedrawn?.Invoke(c);
    }

    /// <summary>Readies or sheds one item; a refusal is told and answers false.</summary>
    private bool Put(Fight fight, EclCharacter c, byte[] item)
    {
        var r = ItemCommands.Ready(fight.Items, c, item, FightItemScreens.InFight, ItemHandler);
        fight.RecalculateStats(c);
        if (r.Refusal == ReadyRefusal.None) return true;
        if (r.Message)
            Notice?.Invoke(c, FightItemScreens.Notice(r.Refusal), r.Refusal == ReadyRefusal.SlotTaken ? r.InTheWay ?? item : item);
        return false;
    }
}
