using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The sweep attack (GAME.EXE seg023 `check_sweep_attack`): a character
/// facing creatures of under one hit die spends his remaining attacks on
/// every such enemy within one square - the battle screen's eight
/// neighbours.
/// </summary>
public static class SweepAttack
{
    /// <summary>The hit-dice byte a sweep tests.</summary>
    public static readonly CreatureRef HitDice = CombatRules.LevelHighest;

    /// <summary>
    /// Tries a sweep by an attacker against a defender; returns whether the
    /// sweep was made. It needs an attack still to spend, a defender of under
    /// one hit die one square away, and more such enemies in reach than the
    /// attacks already made.
    /// </summary>
    public static bool Try(Fight fight, EclCharacter attacker, EclCharacter defender,
        Action<FightNotice, EclCharacter>? notice = null)
    {
        CombatRecord record = fight.Record(attacker);
        // The attack counter at or above record byte 5 means no attacks remain.
        if (attacker[(CreatureRef)CreatureField.Attacks] >= record[5])
            return false;
        // A hit-dice byte of 0 is what counts as under one hit die.
        if (defender[HitDice] != 0)
            return false;
        if (fight.Geometry.Distance(attacker, defender) != 1)
            return false;

        List<EclCharacter> enemies = FightSearch.EnemiesNear(fight, attacker, 1);
        int at = enemies.FindIndex(x => ReferenceEquals(x, defender));
        // This tally includes the defender whenever it appears in the list.
        int route = enemies.Count(x => x[HitDice] == 0);
        if (route <= attacker[(CreatureRef)CreatureField.Attacks])
            return false;
        // The sweep never makes more blows than record byte 5 allows.
        if (route > record[5])
            route = record[5];

        notice?.Invoke(FightNotice.Sweeps, attacker);

        // The defender is struck first.
        if (enemies.Count > 0 && !ReferenceEquals(enemies[0], defender))
        {
            if (at >= 0)
                enemies[at] = enemies[0];
            enemies[0] = defender;
        }

        foreach (EclCharacter e in enemies)
        {
            // The loop stops once the capped number of blows is spent.
            if (route == 0)
                break;
            if (e[HitDice] == 0)
            {
                attacker[(CreatureRef)CreatureField.Attacks] = 1;
                fight.Attack(attacker, e);
                route--;
            }
        }
        return true;
    }
}
