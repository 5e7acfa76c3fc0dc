/*
 * Resolves one cleric's turn-undead action in a fight. Run draws a d12 budget and a single d20
 * roll used against every target, then repeatedly asks NextTarget for the untouched enemy with the
 * lowest chart row and reads the chart at that row and the cleric's level column. A positive value
 * turns the target by setting its fight record byte 16, which also hides it from later NextTarget
 * calls, and a non-positive value destroys it. The loop stops when no target is left, the budget
 * is spent or a check first fails, and then the teams are recounted and the cleric's actions end.
 */
using System;
using System.Collections.Generic;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game
{
    public static class TurnUndead
    {
        public const int RowLimit = 13;

        public static readonly CreatureRef Row = (CreatureRef)CreatureField.UndeadTurnIndex;
        public static readonly CreatureRef ClericLevel = (CreatureRef)CreatureField.Levels;

        // Levels 1-8 have their own column, 9-13 share column 9, anything else reads column 10.
        public static int Column(sbyte level) =>
            level >= 1 && level <= 8 ? level : level > 8 && level <= RowLimit ? 9 : 10;

        // The enemy with the lowest turn-table row that has not been turned yet.
        public static EclCharacter NextTarget(Fight fight, EclCharacter cleric)
        {
            EclCharacter best = null;
            // Starting at RowLimit keeps only rows 1 to 12. Because the comparison is strict, ties
            // go to the first enemy listed. Rows of 128 and up read as negative and are skipped.
            sbyte bestRow = RowLimit;
            foreach (EclCharacter enemy in FightSearch.EnemiesNear(fight, cleric, 255))
            {
                var row = (sbyte)enemy[Row];
                if (fight.Record(enemy)[16] == 0 && row > 0 && row < bestRow)
                {
                    bestRow = row;
                    best = enemy;
                }
            }
            return best;
        }

        public static TurnUndeadResult Run(Fight fight, EclCharacter cleric, TurnUndeadTable table,
            Action<FightNotice, EclCharacter> notice = null)
        {
            notice?.Invoke(FightNotice.TurnsUndead, cleric);
            bool anyTurned = false;
            bool failTurn = false;
            var record = fight.Record(cleric);
            record[17] = 1;
            var successesLeft = 6;
            var budget = FightRules.Dice(fight.Random, 1, 12);
            var roll = FightRules.Dice(fight.Random, 1, 20);
            // Kept apart because budget is spent as targets fall.
            var reportedOne = budget;
            var column = Column((sbyte)cleric[ClericLevel]);
            var turned = new List<EclCharacter>();
            var destroyed = new List<EclCharacter>();
            while (true)
            {
                var target = NextTarget(fight, cleric);
                if (target is null || budget <= 0 || failTurn) break;
                if (table is null)
                    throw new InvalidOperationException(
                        "turn undead found an undead target but has no turn-undead table (START.EXE)");
                var chartValue = table.Value((sbyte)target[Row], column);
                // A check fails when the roll is below the chart value's magnitude. For example,
                // chart -7 with roll 6 fails, and the next pass then breaks.
                if (roll < Math.Abs(chartValue))
                    failTurn = true;
                else
                {
                    anyTurned = true;
                    if (chartValue > 0)
                    {
                        fight.Record(target)[16] = 1;
                        turned.Add(target);
                        notice?.Invoke(FightNotice.Turned, target);
                    }
                    else
                    {
                        notice?.Invoke(FightNotice.Destroyed, target);
                        fight.Map?.Remove(target);
                        target[FightRules.Status] = 8;
                        target[FightRules.InPlay] = 0;
                        destroyed.Add(target);
                    }
                    if (successesLeft > 0) successesLeft--;
                    budget--;
                    // While fewer than six successes have been counted, destroying the last target
                    // the budget allows restores one point. So a budget of 1 continues after a
                    // destruction but not after a turn.
                    if (budget == 0 && successesLeft > 0 && chartValue <= 0) budget++;
                }
            }
            if (!anyTurned) notice?.Invoke(FightNotice.NothingHappens, null);
            FightRules.CountTeams(fight.List, fight.State);
            fight.EndActions(cleric);
            // reportedOne carries the budget as first drawn, not what remains.
            return new TurnUndeadResult(reportedOne, roll, anyTurned, turned, destroyed);
        }
    }
}
