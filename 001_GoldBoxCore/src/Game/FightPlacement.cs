/*
 * Sets up the opening of a fight. Start resets the round state and builds a 3D or wilderness
 * arena, then calls InitRecords and PlaceAll in that order, because placement reads the
 * late-arrival mark that InitRecords writes into record[19]. PlaceAll gives each creature in the
 * fight list a map slot and asks FindPlacement for a square. FindPlacement walks rows of an 11 by
 * 6 grid around the team's square and widens to neighbouring grids, and TryPlaceAt accepts the
 * first square the map's probe finds open. The fight-start effects run last, either at once or
 * later through PendingStart.
 */
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The starting placement: the arena built, each fighter's turn state initialized, and the party and the
/// encounter placed on it.
/// </summary>
public static class FightPlacement
{
    /// <summary>The distance between the two teams' starting squares.</summary>
    public const ushort DistanceCell = 0x6DC1;

    public const ushort WildXCell = 0x49C3;
    public const ushort WildYCell = 0x49C4;
    public const ushort YarashCell = 0x4AB3;
    /// <summary>
    /// Trigger number passed to the effect runtime for each fighter once placement is done.
    /// </summary>
    public const int TriggerFightStart = 8;

    /// <summary>
    /// Start a fight: reset the round state, build the arena, set up the records, place every fighter, centre
    /// the view on the first one and run the fight-start effects, at once or deferred.
    /// </summary>
    public static void Start(Fight fight, CombatMap map, FightStartArea area, bool deferStartEffects = false)
    {
        // Cleared before the arena is built, so a new fight never carries over the round count,
        // last attack roll or quick-magic flag of an earlier one.
        fight.State.RoundCounter = 0;
        fight.State.AttackRoll = 0;
        fight.State.QuickMagic = false;
        map.State = fight.State;
        // Bodies and clouds from a previous fight are dropped; clouds are only cleared when the
        // effect runtime is the EffectHandlers implementation.
        map.Bodies.Clear();
        if (fight.Effects is EffectHandlers clouds)
        {
            clouds.Clouds.Clear();
        }

        map.Arena.ResetHeader();
        // View mode 1 builds a dungeon arena from the area map around the party's square and
        // throws ArgumentException if there is no map; any other mode builds the wilderness arena
        // from the wilderness coordinates.
        if (area.ViewMode == 1)
        {
            ArenaBuilder.BuildDungeon(map.Arena, map.Tables,
                area.Map ?? throw new ArgumentException("a 3D fight needs the map", nameof(area)),
                area.PartyX, area.PartyY, area.EclBlock, fight.Random);
        }
        else
        {
            ArenaBuilder.BuildWilderness(map.Arena, map.Tables, area.WildX, area.WildY,
                area.ViewMode, area.YarashDone, area.EclBlock, fight.Random);
        }

        InitRecords(fight, map.Tables, area.PartyFacing);
        PlaceAll(fight, map, area);
        if (fight.List.Count > 0)
        {
            (int x, int y) first = map.Position(fight.List[0]);
            // Centres the view on the first fighter with a 3 square margin, e.g. a fighter at (25,
            // 12) gives a view origin of (22, 9).
            map.Arena.ViewX = unchecked((sbyte)(first.x - 3));
            map.Arena.ViewY = unchecked((sbyte)(first.y - 3));
        }

        if (deferStartEffects)
        {
            // The start effects are left for the caller to run once the arena is on screen.
            fight.PendingStart = Finish;
            return;
        }

        Finish();
        return;

        void Finish()
        {
            // Iterates over a copy, so a start effect that adds or removes fighters does not break
            // the loop.
            foreach (EclCharacter c in fight.List.ToList())
            {
                fight.Effects.Trigger(TriggerFightStart, c, fight.State);
            }

            // Runs after every start effect, so the hostile hit-point percentage includes whatever
            // those effects changed.
            FightRules.UpdateHostileHpPercent(fight.List, fight.State);
        }
    }

    public static void InitRecords(Fight fight, CombatTables t, int partyFacing)
    {
        int nonHostile = fight.Memory.Read(EclPartyRules.PartySizeCell);
        int tallied = 0;
        foreach (EclCharacter c in fight.List)
        {
            fight.RecalculateStats(c);
            CombatRecord record = fight.Record(c);
            tallied++;
            // Fighters past the party-size count in list order are marked as late arrivals;
            // PlaceAll drops such a fighter when it finds no square, and never leaves a body for
            // it.
            if (tallied > nonHostile)
            {
                record[19] = 1;
            }

            // The starting heading comes from the party facing, halved and masked to 0..3, e.g.
            // facing 6 gives QuadDir[3]; hostile fighters turn round by four steps, so heading 2
            // becomes 6.
            record[9] = t.QuadDir[(partyFacing & 0xFF) >> 1 & 3];
            if (c[FightRules.Hostile] == 1)
            {
                record[9] = (byte)((record[9] + 4) % 8);
            }
        }
    }

    /// <summary>
    /// Place everyone: the second team starts the stored distance ahead of the first along the party's facing,
    /// and each creature takes the first free square found in widening rings around its team's square.
    /// </summary>
    public static void PlaceAll(Fight fight, CombatMap map, FightStartArea area)
    {
        CombatTables t = map.Tables;
        FightRules.CountTeams(fight.List, fight.State);
        // Every slot size is zeroed and the map rebuilt, so no size from an earlier layout remains
        // on the map before this placement starts.
        for (int i = 1; i <= 255; i++)
        {
            map.SetSlotSize(i, 0);
        }

        map.Rebuild();

        int facing = area.PartyFacing & 0xFF;

        // The second team's square lies distance steps from the first along the party facing, e.g.
        // a facing whose step is (1, 0) with distance 3 gives (3, 0); its quarter-direction is the
        // reversed facing, halved.
        int distance = fight.Memory.Read(DistanceCell);
        TeamGrid[] teams = [new TeamGrid(), new TeamGrid()];
        teams[0].PlaceX = 0;
        teams[0].PlaceY = 0;
        teams[0].Dir = facing >> 1;
        teams[1].PlaceX = unchecked((sbyte)(CombatTables.DirDx[facing & 7] * distance + teams[0].PlaceX));
        teams[1].PlaceY = unchecked((sbyte)(CombatTables.DirDy[facing & 7] * distance + teams[0].PlaceY));
        teams[1].Dir = ((facing + 4) % 8) >> 1;
        for (int team = 0; team <= 1; team++)
        {
            // The first row holds half the team, rounded up, e.g. 5 fighters give 3; the shift
            // applies after the addition.
            teams[team].Rows = fight.State.TeamCount[team] + 1 >> 1;
        }
        // Builds each team's free-square masks, one 6 by 11 grid per ring: a cell is free only
        // when its column lies inside that row's band for the direction, and ring 1 always uses
        // the bands of direction 4.
        for (int team = 0; team <= 1; team++)
        {
            for (int side = 0; side <= 3; side++)
            {
                int dir = side == 1 ? 4 : teams[team].Dir;
                for (int row = 0; row <= 5; row++)
                {
                    for (int slot = 0; slot <= 10; slot++)
                    {
                        teams[team].Free[side, row, slot] = (byte)(t.RowBandLo(dir, row) > slot
                                                             || t.RowBandHi(dir, row) < slot
                            ? 0
                            : 1);
                    }
                }
            }
        }

        // Slot numbers start at 1, and SlotCount stays one past the last slot handed out.
        int slotNumber = 1;
        map.SlotCount = 1;
        var list = fight.List;
        for (int li = 0; li < list.Count; li++)
        {
            EclCharacter c = list[li];
            map.SetSlotCreature(slotNumber, c);

            int team = c[FightRules.Hostile];

            map.SetSlotSize(slotNumber, c[FightRules.Size] & 7);

            CombatRecord record = fight.Record(c);
            // A placed fighter that is already out of play takes no room. Its slot size goes to 0,
            // and unless this is a duel or the fighter is a late arrival, its body is recorded
            // with the tile it covers and that square becomes tile 31.
            if (FindPlacement(map, slotNumber, team, teams, area))
            {
                if (c[FightRules.InPlay] == 0)
                {
                    map.SetSlotSize(slotNumber, 0);
                    if (!area.Duel && record[19] == 0)
                    {
                        (int x, int y) pos = map.SlotPosition(slotNumber);
                        map.Bodies.Add(new CombatMap.Body(c, pos.x, pos.y, map.Arena[pos.x, pos.y]));
                        map.Arena[pos.x, pos.y] = 31;
                    }
                }

                // Rebuilt after each placement, so the map includes this slot before the next
                // fighter is placed.
                map.Rebuild();
                slotNumber++;
                map.SlotCount++;
            }
            else
            {
                // An unplaced fighter keeps its slot, with size 0, unless it is a late arrival.
                map.SetSlotSize(slotNumber, 0);

                if (record[19] == 1)
                {
                    // Late arrivals that found no room leave the fight altogether.
                    map.SetSlotCreature(slotNumber, null);
                    // Removing at li and stepping li back keeps the loop from skipping the fighter
                    // that moves into this index, and that fighter reuses the same slot number.
                    list.RemoveAt(li);
                    fight.Encounter.Monsters.Remove(c);
                    fight.Encounter.NotParty.Remove(c);
                    li--;
                }
                else
                {
                    slotNumber++;
                    map.SlotCount++;
                }
            }
        }
    }

    /// <summary>
    /// Returns false only when every ring is used up. Each row starts at a corner point shifted
    /// back placeCounter rows, then alternates to one side and the other at growing offsets.
    /// </summary>
    private static bool FindPlacement(CombatMap map, int slot, int team, TeamGrid[] teams, FightStartArea area)
    {
        CombatTables t = map.Tables;
        TeamGrid tg = teams[team & 1];

        // Whether a wall closes the given direction from the team's square; only the 3D view has walls.
        bool Walled(int dir)
        {
            int sx = unchecked((sbyte)(tg.PlaceX + area.PartyX));
            int sy = unchecked((sbyte)(tg.PlaceY + area.PartyY));
            return area.ViewMode == 1 && ArenaBuilder.WallBetween(area.Map!, area.EclBlock, sx, sy, dir) == 1;
        }

        bool lowerEdge = true;
        bool failed = false;
        bool placed = false;
        int placeState = 1;
        int ring = 0;
        int placeCounter = 0;
        int baseX = tg.PlaceX;
        int baseY = tg.PlaceY;
        int startX = 0;
        int startY = 0;
        int qx = 0, qy = 0;
        int qdx = 0;
        int rowIndex = 0;
        // Guard against an endless search: after 100000 passes it throws
        // InvalidOperationException.
        for (int guard = 0; ; guard++)
        {
            if (guard >= 100000)
            {
                throw new InvalidOperationException("placement search did not end");
            }

            // The corner and row directions depend on the ring, so they are recomputed on each
            // pass.
            int spinStart = t.RingStartCorner(tg.Dir, ring);
            int spin = spinStart >> 1;
            bool cornered;
            switch (placeState)
            {
                // Starts a row at the ring's start corner, moved placeCounter steps; this start
                // square is itself tried on this same pass.
                case 1:
                {
                    int dir = t.QuadDir[(spin + 2) % 4];
                    startX = unchecked((sbyte)(t.StartQuadXAt(ring > 0, spin)
                                      + CombatTables.DirDx[dir] * placeCounter));
                    startY = unchecked((sbyte)(t.StartQuadYAt(ring > 0, spin)
                                      + CombatTables.DirDy[dir] * placeCounter));
                    qx = startX;
                    qy = startY;
                    qdx = 1;
                    placeState = 2;
                    rowIndex = 1;
                    break;
                }
                // Cases 2 and 3 step to the two sides of the row start at the same offset, and
                // only case 3 widens it, giving start, side A 1, side B 1, side A 2 and so on;
                // rowIndex counts the row's squares.
                case 2:
                {
                    int dir = t.QuadDir[(spin + 1) % 4];
                    qx = unchecked((sbyte)(startX + CombatTables.DirDx[dir] * qdx));
                    qy = unchecked((sbyte)(startY + CombatTables.DirDy[dir] * qdx));
                    placeState = 3;
                    rowIndex++;
                    break;
                }
                case 3:
                {
                    int dir = t.QuadDir[(spin + 3) % 4];
                    qx = unchecked((sbyte)(startX + CombatTables.DirDx[dir] * qdx));
                    qy = unchecked((sbyte)(startY + CombatTables.DirDy[dir] * qdx));
                    placeState = 2;
                    qdx++;
                    rowIndex++;
                    break;
                }
            }

            cornered = qx < 0 || qy < 0 || qx > 10 || qy > 5;
            // The first row is capped at Rows squares and later rows at rowIndex above 11, taken
            // as a byte; leaving the grid on one axis also ends the row, and the closing square is
            // still tried below if it is on the grid.
            if (placeState > 1 && (cornered && !FullyOff(qx, qy) || (lowerEdge && rowIndex >= tg.Rows || !lowerEdge && (byte)rowIndex > 11)))
            {
                placeCounter++;
                // For team 0 on a diagonal, after the first row of ring 0 one more row is skipped
                // when any of ring directions 1 to 3 is open.
                if (team == 0 && (teams[0].Dir & 1) != 0 && ring == 0 && placeCounter == 1)
                {
                    bool anyOpen = false;
                    for (int d = 1; d <= 3; d++)
                    {
                        if (!Walled(t.RingDirection(tg.Dir, d)))
                        {
                            anyOpen = true;
                        }
                    }
                    if (anyOpen)
                    {
                        placeCounter++;
                    }
                }
                placeState = 1;
                lowerEdge = false;
            }

            // Off the grid on both axes ends the ring: the search moves to the next ring whose
            // direction from the team's square has no wall, with the grid based one step that way;
            // rings stop at 3, and when none is left the search fails.
            if (cornered && FullyOff(qx, qy))
            {
                placed = false;
                placeState = 0;
                while (ring < 3 && placeState != 1)
                {
                    ring++;
                    int d = t.RingDirection(tg.Dir, ring);
                    if (Walled(d))
                    {
                        continue;
                    }

                    baseX = unchecked((sbyte)(tg.PlaceX + CombatTables.DirDx[d]));
                    baseY = unchecked((sbyte)(tg.PlaceY + CombatTables.DirDy[d]));
                    placeCounter = 0;
                    placeState = 1;
                }

                if (placeState != 1)
                {
                    failed = true;
                }
            }

            if (!cornered)
            {
                placed = TryPlaceAt(map, slot, qx, qy, baseX, baseY, ring, tg);
            }

            if (placed || failed)
            {
                break;
            }
        }

        return !failed;
    }

    /// <summary>
    /// True only when the point is off the grid on both axes, e.g. (11, 6) or (-1, 7), but not (11,
    /// 2).
    /// </summary>
    private static bool FullyOff(int qx, int qy) => (qx < 0 || qx >= 11) && (qy < 0 || qy >= 6);

    /// <summary>
    /// Turns a grid cell and the grid base into a map position, e.g. cell (3, 2) on base (1, 0)
    /// gives (31, 12). The position is accepted when a probe in direction 8 reports no fault and a
    /// cost below 255, and the cell is then cleared in that ring's mask so the team's next fighter
    /// skips it.
    /// </summary>
    private static bool TryPlaceAt(CombatMap map, int slot, int qx, int qy, int bqx, int bqy, int ring, TeamGrid tg)
    {
        if (qx < 0 || qy < 0 || qx > 10 || qy > 5 || tg.Free[ring, qy, qx] == 0)
        {
            return false;
        }

        map.SetSlotPosition(slot, unchecked((sbyte)(qx + bqx * 6 + bqy * 5 + 22)),
            unchecked((sbyte)(qy + bqy * 5 + 10)));

        (int state, int cost) = map.Probe(map.SlotCreature(slot), 8);
        if (state == 0 && cost > 0 && map.Tables.Cost(cost) < 255)
        {
            tg.Free[ring, qy, qx] = 0;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Per-team search state: the team's square as an offset from the party, its quarter-direction,
    /// its first-row length, and a free mask indexed by ring, row and column.
    /// </summary>
    private sealed class TeamGrid
    {
        public int PlaceX;
        public int PlaceY;
        public int Dir;
        public int Rows;
        public readonly byte[,,] Free = new byte[4, 6, 11];
    }
}
