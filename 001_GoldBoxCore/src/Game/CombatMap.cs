using System;
using System.Collections.Generic;
using System.Linq;
using GoldBox.Core.Ecl;
using GoldBox.Core.Sound;

namespace GoldBox.Core.Game;

/// <summary>
/// The combat map: the creature slots with their positions and icon sizes,
/// the cells their icons cover, the bodies of downed creatures and the
/// target list.
/// </summary>
public sealed class CombatMap : IFightMap, IFightGeometry, IFightAuraRange, IFightTerrain, IFightTargetList
{
    public const int MaxSlots = 255;

    /// <summary>
    /// Out-of-arena cells also read as ground 0, so IsOffMap counts them as off the map.
    /// </summary>
    private const byte GroundNogo = 0;
    private const byte GroundGrass = 23;
    private const byte GroundAlwaysNogo = 30;
    private const byte GroundBody = 31;
    private const int ImpassableCost = 255;
    private const int DirSelf = 8;
    private const int TimeOfDeathField = 19;

    /// <summary>
    /// Slot 0 is never filled by Rebuild or returned by Slot for a found creature. Lookups for an
    /// absent creature read it rather than fail.
    /// </summary>
    private readonly EclCharacter?[] _creature = new EclCharacter?[256];
    private readonly byte[] _x = new byte[256];
    private readonly byte[] _y = new byte[256];
    private readonly byte[] _size = new byte[256];
    /// <summary>
    /// The grid is 50 columns by 25 rows, indexed y*50+x.
    /// </summary>
    private readonly byte[] _cells = new byte[1250];
    /// <summary>Downed creatures' bodies, in the order they fell; an entry
    /// becomes null once its creature moves off it.</summary>
    public List<Body?> Bodies { get; } = [];

    /// <summary>The slots CountTargets found last.</summary>
    public List<int> PotentialTargets { get; } = [];

    public CombatMap(CombatTables tables, CombatArena? arena = null)
    {
        Tables = tables;
        Arena = arena ?? new CombatArena();
    }

    public CombatTables Tables { get; }
    public CombatArena Arena { get; }

    /// <summary>_combatants: highest occupied slot; while 0, Slot searches every slot.</summary>
    public int SlotCount { get; set; }

    public EclCharacter? SlotCreature(int k) => _creature[k];

    /// <summary>Assigns a creature to slot k; null = vacant.</summary>
    public void SetSlotCreature(int k, EclCharacter? c) => _creature[k] = c;

    /// <summary>
    /// Coordinates are stored as bytes and read back signed, so a stored -1 comes back as -1 rather
    /// than 255.
    /// </summary>
    public (int X, int Y) SlotPosition(int k) => ((sbyte)_x[k], (sbyte)_y[k]);
    public void SetSlotPosition(int k, int x, int y) { _x[k] = (byte)x; _y[k] = (byte)y; }
    public int SlotSize(int k) => _size[k];
    public void SetSlotSize(int k, int size) => _size[k] = (byte)size;

    /// <summary>CombatFind: the icon slot of a creature.</summary>
    public int Slot(EclCharacter c)
    {
        // A SlotCount of 0 searches all 255 slots. The result is 0 when c is in none of them.
        var n = SlotCount == 0 ? MaxSlots : Math.Max(SlotCount, 1);
        for (int s = 1; s <= n && s <= MaxSlots; s++)
            if (_creature[s] == c) return s;
        return 0;
    }

    public (int X, int Y) Position(EclCharacter c) => SlotPosition(Slot(c));
    public int IconSize(EclCharacter c) => _size[Slot(c)];
    public bool OnMap(EclCharacter c) { int s = Slot(c); return s > 0 && _size[s] > 0; }

    /// <summary>Clears the cells, then, down the slots, marks each placed
    /// creature's icon cells with its slot.</summary>
    public void Rebuild()
    {
        Array.Clear(_cells);
        // Slots go upward, so where icons overlap the higher slot owns the cell. Offsets outside
        // the grid are dropped.
        for (int s = 1; s <= SlotCount && s <= MaxSlots; s++)
        {
            if (_size[s] == 0) continue;
            int dx = 0, dy = 0;
            for (int k = 0; k <= 3; k++)
            {
                if (!Tables.IconCell(_size[s], k, ref dx, ref dy)) continue;
                int offs = ((sbyte)_y[s] + dy) * 50 + (sbyte)_x[s] + dx;
                if (offs >= 0 && offs < _cells.Length) _cells[offs] = (byte)s;
            }
        }
    }

    /// <summary>CombatGetCreatureIndexFromCoords.</summary>
    public int SlotAt(int x, int y) =>
        CombatArena.InArena(x, y) ? _cells[y * 50 + x] : 0;

    public EclCharacter? At(int x, int y) => SlotAt(x, y) is > 0 and int s ? _creature[s] : null;

    /// <summary>GetCombatMapContents: the slot and ground at a cell.
    /// Coordinates are byte fields and out-of-arena cells read 0.</summary>
    public (int Slot, int Ground) Contents(int x, int y)
    {
        // Coordinates wrap as signed bytes: 300 reads as 44 and 255 as -1.
        x = (sbyte)(byte)x; y = (sbyte)(byte)y;
        return CombatArena.InArena(x, y) ? (_cells[y * 50 + x], Arena[x, y]) : (0, 0);
    }

    /// <summary>CombatCreatureTerrainMovementCalc: the icon's cells moved
    /// one step in a direction, keeping the last other creature found and
    /// the dearest ground; nogo and always-nogo ground win over any cost.</summary>
    public (int Slot, int Ground) Probe(EclCharacter c, int dir)
    {
        int creatureSlot = 0, ground = GroundGrass, minCost = 1;
        int slot = Slot(c), x = (sbyte)_x[slot], y = (sbyte)_y[slot];

        int dx = 0, dy = 0;
        for (int k = 0; k <= 3; k++)
        {
            if (!Tables.IconCell(_size[slot], k, ref dx, ref dy)) continue;
            var (cs, g) = Contents(x + dx + CombatTables.DirDx[dir], y + dy + CombatTables.DirDy[dir]);
            // The creature's own cells carry its own slot; dropping them keeps a creature from
            // blocking its own step.
            if (cs == slot) cs = 0;
            if (cs > 0) creatureSlot = cs;
            // Nogo is tested first, so once any cell is nogo the result stays nogo even if an
            // always-nogo cell follows. Otherwise the dearest cost wins, and ties go to the later
            // cell. A ground costing less than 1 never replaces the grass start.
            if (g == GroundNogo || ground == GroundNogo)
                ground = GroundNogo;
            else if (g == GroundAlwaysNogo || ground == GroundAlwaysNogo)
                ground = GroundAlwaysNogo;
            else if (Tables.Cost(g) >= minCost) { minCost = Tables.Cost(g); ground = g; }
        }
        return (creatureSlot, ground);
    }

    /// <summary>CombatCreatureDowned: plays the body cue, records the body
    /// on the first downing (its tile becomes body ground unless it is
    /// always-nogo), takes the creature off the map and clears its
    /// initiative and record fields.
    /// </summary>
    public void Downed(EclCharacter c, FightState fight, bool sound = true)
    {
        if (sound)
        {
            fight.Sound.BeginResident();
            fight.Sound.Cue(SoundCue.Body);
            fight.Sound.EndResident();
        }

        int slot = Slot(c);
        var record = fight.Record(c);
        // Only the first downing adds a body, so a creature downed again leaves no second body.
        // The ground is read before the tile becomes body ground, so TryPlace can write it back
        // later.
        if (record[TimeOfDeathField] == 0)
        {
            var (x, y) = SlotPosition(slot);
            byte ground = CombatArena.InArena(x, y) ? Arena[x, y] : (byte)0;
            Bodies.Add(new Body(c, x, y, ground));
            if (CombatArena.InArena(x, y) && ground != GroundAlwaysNogo)
                Arena[x, y] = GroundBody;
        }
        // Size 0 followed by Rebuild takes the icon's cells off the map; the slot keeps its
        // creature and position.
        _size[slot] = 0;
        Rebuild();
        record.InitiativeValue = 0;
        record[6] = 0;
        record[0] = 0;
        record[7] = 0;
    }

    /// <summary>
    /// MainCombatMapPlaceCreature: the new icon must meet no other creature
    /// and passable ground. A moving creature that has not died takes up
    /// its bodies and writes the ground back at the new tile, unless
    /// another body lies there.
    /// </summary>
    public bool TryPlace(EclCharacter c, int x, int y, bool moving, FightState fight)
    {
        int slot = Slot(c);
        _size[slot] = (byte)(c[FightRules.Size] & 0x7F);
        _x[slot] = (byte)x;
        _y[slot] = (byte)y;

        // Position and size are written before the probe because Probe reads them from the slot.
        // On failure only the size is reset, which keeps the icon out of Rebuild.
        var (blocker, cost) = Probe(c, DirSelf);
        if (blocker != 0 || cost == GroundNogo || Tables.Cost(cost) == ImpassableCost)
        {
            _size[slot] = 0;
            return false;
        }

        if (moving && fight.Record(c)[TimeOfDeathField] == 0)
        {
            // Entries are set to null rather than removed, so the list keeps the order the bodies
            // fell in. If several bodies belong to c, the last one whose terrain is not body
            // ground decides the ground written back.
            for (int i = 0; i < Bodies.Count; i++)
            {
                var body = Bodies[i];
                if (body is not null && ReferenceEquals(body.Creature, c))
                {
                    if (body.Terrain != GroundBody) cost = body.Terrain;
                    Bodies[i] = null;
                }
            }
            // The tile is left alone while another body lies there, so that body's ground mark
            // stays.
            if (!Bodies.Any(b => b is not null && b.X == (byte)x && b.Y == (byte)y) && CombatArena.InArena(x, y))
                Arena[x, y] = (byte)cost;
        }
        Rebuild();
        return true;
    }

    /// <summary>CombatCreatureClearIconSize: takes the creature's icon off
    /// without rebuilding the map.</summary>
    public void ClearIconSize(EclCharacter c)
    {
        int slot = Slot(c);
        // Skips slot 0, unlike TakeOff; either way Rebuild never reads slot 0.
        if (slot != 0) _size[slot] = 0;
    }

    /// <summary>CombatCreatureRandomTakeOff: no body, no terrain change.</summary>
    public void TakeOff(EclCharacter c) { _size[Slot(c)] = 0; Rebuild(); }

    /// <summary>CombatIconIsDirToward: whether the target cell lies in the
    /// sector of the given direction seen from the cell; direction 8 (or
    /// 255) takes every cell in the arena.</summary>
    public static bool IsDirToward(int x, int y, int tx, int ty, int dir)
    {
        x = (sbyte)(byte)x; y = (sbyte)(byte)y; tx = (sbyte)(byte)tx; ty = (sbyte)(byte)ty;

        if (!CombatArena.InArena(x, y) || !CombatArena.InArena(tx, ty)) return false;
        // MaxSlots doubles as a byte mask here. 255 becomes 8, which takes every cell; any other
        // value above 8 takes no cell.
        dir &= MaxSlots;
        if (dir == MaxSlots) dir = DirSelf;
        if (dir > DirSelf) return false;

        int ax = (sbyte)(byte)(x + CombatTables.DirDx[dir]);
        int ay = (sbyte)(byte)(y + CombatTables.DirDy[dir]);
        // The start cell and the cell one step in the direction always count, before the sector
        // test.
        if ((x == tx && y == ty) || (ax == tx && ay == ty)) return true;

        return dir switch
        {
            0 => (tx >= ax && ty <= ax - tx + ay) || (tx <= ax && !(ty > tx - ax + ay)),
            1 => (tx >= ax && ty <= ax - tx + ay) || (tx >= ax + ay - ty && !(ty > ay)),
            2 => (tx >= ax + ay - ty && ty <= ay) || (tx >= ax + ty - ay && !(ty < ay)),
            3 => (tx >= ax + ty - ay && ty >= ay) || (tx >= ax && !(ty < tx - ax + ay)),
            4 => (tx >= ax && ty >= tx - ax + ay) || (tx <= ax && !(ty < ax - tx + ay)),
            5 => (tx <= ax && ty >= ax - tx + ay) || (tx <= ax + ay - ty && !(ty < ay)),
            6 => (tx <= ax + ay - ty && ty >= ay) || (tx <= ax + ty - ay && !(ty > ay)),
            7 => (tx <= ax + ty - ay && ty <= ay) || (tx <= ax && !(ty > tx - ax + ay)),
            _ => true,
        };
    }

    /// <summary>
    /// The stepper of CombatWalkLine: a line walk from start to end that
    /// counts two per straight step and three per diagonal one.
    /// </summary>
    public struct LineWalk
    {
        public int Sx, Sy, Ex, Ey;
        public int Err, Adx, Ady, IncD, IncS, StepX, StepY;
        public int Cx, Cy;
        public byte Dist;

        public static LineWalk Start(int sx, int sy, int ex, int ey)
        {
            var w = new LineWalk { Sx = sx, Sy = sy, Ex = ex, Ey = ey, Dist = 0 };
            w.Adx = Math.Abs(ex - sx);
            w.Ady = Math.Abs(ey - sy);
            w.StepX = Math.Sign(ex - sx);
            w.StepY = Math.Sign(ey - sy);
            w.Cx = sx;
            w.Cy = sy;
            // Bresenham stepping along the longer axis. When the axes tie, the y branch runs, so a
            // pure diagonal takes the diagonal step every time. Example (0,0) to (3,1): Err starts
            // at -1, IncD is -4 and IncS is 2; the steps cost 2, 3 and 2, for a distance of 7.
            if (w.Adx > w.Ady)
            {
                w.Err = w.Ady * 2 - w.Adx;
                w.IncD = (w.Ady - w.Adx) * 2;
                w.IncS = w.Ady * 2;
            }
            else
            {
                w.Err = w.Adx * 2 - w.Ady;
                w.IncD = (w.Adx - w.Ady) * 2;
                w.IncS = w.Adx * 2;
            }
            return w;
        }

        /// <summary>One tile; false once the end tile has been reached.</summary>
        public bool Next()
        {
            if (Adx > Ady)
            {
                // The end test comes before the step, so the caller sees the end tile once before
                // Next returns false. Dist is a byte and wraps past 255, while the coordinates and
                // error are kept to 16 bits.
                if (Cx == Ex) return false;
                if (Err >= 0)
                {
                    Cy = (short)(Cy + StepY);
                    Err = (short)(Err + IncD);
                    Dist += 3;
                }
                else { Err = (short)(Err + IncS); Dist += 2; }
                Cx = (short)(Cx + StepX);
            }
            else
            {
                if (Cy == Ey) return false;
                if (Err >= 0)
                {
                    Cx = (short)(Cx + StepX);
                    Err = (short)(Err + IncD);
                    Dist += 3;
                }
                else { Err = (short)(Err + IncS); Dist += 2; }
                Cy = (short)(Cy + StepY);
            }
            return true;
        }
    }

    // CombatWalkLine: walks from the start to the target tile and returns
    // the walked distance; blocking terrain higher than the start's sight
    // height (in line mode 0) or a distance past the Range*2+1 budget stops
    // the walk at that tile. Distance counts two per straight step and
    // three per diagonal one.
    public bool WalkLine(int x, int y, ref int tx, ref int ty, ref int dist)
    {
        // The budget is twice the range plus one, since the walked distance counts two per
        // straight step. Range 3 gives 7: three straight steps (6) or two diagonal ones (6) fit,
        // but a fourth straight step (8) does not. With range 255 the budget is 511, above any
        // byte distance, so only terrain can stop the walk.
        int budget = (ushort)(dist * 2 + 1);

        var walk = LineWalk.Start((sbyte)(byte)x, (sbyte)(byte)y, (sbyte)(byte)tx, (sbyte)(byte)ty);
        int sight = Tables.SightHeight(CellOrZero(x, y));
        do
        {
            // && binds tighter than ||, so the terrain test applies only in line mode 0 while the
            // budget test applies in every mode. The start tile is tested too, against its own
            // sight height.
            if (Arena.LineMode == 0 && Tables.Blocking(CellOrZero(walk.Cx, walk.Cy)) > sight ||
                walk.Dist > budget)
            {
                tx = walk.Cx;
                ty = walk.Cy;
                dist = walk.Dist;
                return false;
            }
        } while (walk.Next());

        dist = walk.Dist;
        return true;
    }

    private byte CellOrZero(int x, int y) => CombatArena.InArena(x, y) ? Arena[x, y] : (byte)0;

    public int TargetCount { get; set; }
    public Target TargetAt(int i) => _targets[i];
    public IReadOnlyList<Target> Targets => _targets.AsSpan(1, TargetCount).ToArray();

    private readonly Target[] _targets = new Target[MaxSlots + 1];

    /// <summary>
    /// CombatBuildTargetList: every placed creature one of whose icon cells
    /// lies in the <paramref name="filter"/> direction from one of the
    /// given icon's cells with a line walkable within
    /// <paramref name="range"/>; each listed with its shortest walked
    /// distance and its direction, sorted.
    /// </summary>
    public void BuildTargetList(int x, int y, int range, int filter, int size)
    {
        var ownCells = Cells(x, y, size);
        TargetCount = 0;

        for (int slot = 1; slot <= SlotCount && slot <= MaxSlots; slot++)
        {
            if (_size[slot] == 0) continue;

            var targetCells = Cells(_x[slot], _y[slot], _size[slot]);

            bool any = false;
            int best = MaxSlots, bestOwnCell = 0, bestTargetCell = 0;
            for (int t = 0; t <= 3; t++)
            {
                // Every pair of own and target cells is tried, and best keeps the shortest walked
                // distance, with ties going to the first pair found. No slot is skipped for being
                // the searcher, so a creature building from its own position lists itself at
                // distance 0 unless its own tile stops the line.
                if (targetCells[t] is not { } targetCell) continue;
                var (ttx, tty) = targetCell;
                for (int h = 0; h <= 3; h++)
                {
                    if (ownCells[h] is not { } ownCell) continue;
                    var (cx, cy) = ownCell;
                    if (!IsDirToward(cx, cy, ttx, tty, filter)) continue;

                    int hx = ttx, hy = tty, dist = (ushort)range;
                    if (!WalkLine(cx, cy, ref hx, ref hy, ref dist)) continue;

                    any = true;
                    if (dist < best) { best = dist; bestOwnCell = h; bestTargetCell = t; }
                }
            }
            if (!any) continue;

            // direction: the filter itself when it is one, else the first
            // direction from the nearest cell pair's start to its end
            int testdir = 0;
            // Filters of 8 and above fall to the search. Because IsDirToward takes direction 8 for
            // any in-arena cell, the search stops at 8 at most.
            if ((byte)filter < 8) testdir = (byte)filter;
            else
            {
                var (cx, cy) = ownCells[bestOwnCell]!.Value;
                var (ttx, tty) = targetCells[bestTargetCell]!.Value;
                while (testdir < 9 && !IsDirToward(cx, cy, ttx, tty, testdir)) testdir++;
            }

            // Entries are 1-based, and entry 0 is never written. At most 255 slots qualify, which
            // fits the 256-entry array.
            _targets[++TargetCount] = new Target(slot, (byte)best, testdir);
        }

        SortTargets();
    }

    // CombatGetCellFromSize: the byte-wrapped coordinates of each of the
    // size's icon cells; null where the size has no such cell
    private (int X, int Y)?[] Cells(int x, int y, int size)
    {
        var cell = new (int X, int Y)?[4];
        int dx = 0, dy = 0;
        for (int n = 0; n <= 3; n++)
            cell[n] = Tables.IconCell(size, n, ref dx, ref dy)
                ? ((sbyte)(byte)(x + dx), (sbyte)(byte)(y + dy))
                : null;
        return cell;
    }

    /// <summary>
    /// Exchange sort of the target list: nearer first, then the smaller
    /// direction where that does not put an odd direction before an even one.
    /// </summary>
    private void SortTargets()
    {
        for (int i = 1; i <= TargetCount - 1; i++)
            for (int j = i + 1; j <= TargetCount; j++)
            {
                var m = _targets[i];
                var n = _targets[j];
                // At equal distance, a smaller direction moves ahead only when it is not odd
                // against an even one. Entries 3 then 2 swap; entries 2 then 1 stay.
                if (n.Dist < m.Dist ||
                    (n.Dist == m.Dist && n.Dir < m.Dir && (n.Dir & 1) <= (m.Dir & 1)))
                {
                    _targets[i] = n;
                    _targets[j] = m;
                }
            }
    }

    /// <summary>
    /// CombatCountTargets: keeps in the target list only the creatures
    /// within <paramref name="range"/> whose hostility is the opposite of
    /// <paramref name="c"/>'s, stores their slots in PotentialTargets and
    /// returns their count.
    /// </summary>
    public int CountTargets(EclCharacter c, int range)
    {
        var (x, y) = Position(c);
        BuildTargetList(x, y, range, MaxSlots, IconSize(c));
        byte opposite = (byte)(c[FightRules.Hostile] == 0 ? 1 : 0);

        int n = TargetCount;
        if (n > 0)
        {
            int kept = 0;
            // kept never passes i, so the compaction writes only over entries already read. The
            // searcher's own hostility never equals the opposite value, so it drops out, and
            // vacant slots drop out through the null check.
            for (int i = 1; i <= n; i++)
                if (_creature[_targets[i].Slot]?[FightRules.Hostile] == opposite)
                    _targets[++kept] = _targets[i];
            n = kept;
            TargetCount = kept;
        }

        PotentialTargets.Clear();
        for (int i = 1; i <= n; i++) PotentialTargets.Add(_targets[i].Slot);
        return n;
    }

    public int DirectionToward(EclCharacter from, EclCharacter to)
    {
        var (fx, fy) = Position(from);
        var (tx, ty) = Position(to);
        return DirectionToward(fx, fy, tx, ty);
    }

    /// <summary>
    /// CombatDirectionToTarget: the first direction 0..7 whose sector holds
    /// the target; 8 when none does.
    /// </summary>
    public int DirectionToward(int fromX, int fromY, int toX, int toY)
    {
        int i = 0;
        // Cells outside the arena fail every sector, which gives 8.
        for (; i < 8 && !IsDirToward(fromX, fromY, toX, toY, i); i++) { }
        return i;
    }

    public int Distance(EclCharacter a, EclCharacter b)
    {
        int savedCount = TargetCount;
        var saved = _targets.AsSpan(1, MaxSlots).ToArray();
        Arena.LineMode = 1; // lines ignore blocking terrain
        var (ax, ay) = Position(a);
        BuildTargetList(ax, ay, MaxSlots, MaxSlots, IconSize(a));
        Arena.LineMode = 0;
        int i = 1;
        while (!ReferenceEquals(_creature[_targets[i].Slot], b) && i < TargetCount) i++;
        int d = _targets[i].Dist;
        saved.CopyTo(_targets.AsSpan(1));
        TargetCount = savedCount;
        // Halving turns the walked distance back into steps: 7 becomes 3.
        return d >> 1;
    }

    public int Distance(int ax, int ay, int bx, int by)
    {
        var saved = Arena.LineMode;
        Arena.LineMode = 1; // lines ignore blocking terrain
        int tx = bx, ty = by, dist = MaxSlots;
        WalkLine(ax, ay, ref tx, ref ty, ref dist);
        Arena.LineMode = saved;
        // Halving turns the walked distance back into steps. A walk stopped short returns the
        // distance to the stop tile.
        return dist >> 1;
    }

    public FightState? State { get; set; }
    private IReadOnlyList<EclCharacter> ListedCreatures()
    {
        var list = new List<EclCharacter>();
        for (int i = 1; i <= TargetCount; i++)
            if (_creature[_targets[i].Slot] is { } c) list.Add(c);
        return list;
    }

    /// <summary>CombatSearchForTarget: the creatures in the target list
    /// built from <paramref name="from"/> at <paramref name="range"/>.</summary>
    public IReadOnlyList<EclCharacter> Search(Fight fight, EclCharacter from, int range)
    {
        var (x, y) = Position(from);
        BuildTargetList(x, y, range, MaxSlots, IconSize(from));
        return ListedCreatures();
    }

    public bool IsOffMap(int x, int y) => Contents(x, y).Ground == GroundNogo;

    /// <summary>Places a creature without taking up its bodies.</summary>
    public bool Place(EclCharacter c, int x, int y) => TryPlace(c, x, y, moving: false, State ?? new FightState());

    /// <summary>
    /// Takes a creature off the map: downed with its body while a fight
    /// state is set, else simply taken off.
    /// </summary>
    public void Remove(EclCharacter c) => Remove(c, shown: false);

    public void Remove(EclCharacter c, bool shown)
    {
        // The body cue is skipped only when the removal is shown and the front end plays the
        // downing itself.
        if (State is { } fight) Downed(c, fight, sound: !shown || !fight.FrontEndPlaysDowned);
        else TakeOff(c);
    }

    /// <summary>CombatInAuraRange: whether <paramref name="creature"/> is in
    /// the target list built from <paramref name="carrier"/> at
    /// <paramref name="range"/>.</summary>
    public bool InAuraRange(EclCharacter carrier, EclCharacter creature, int range)
    {
        var (x, y) = Position(carrier);
        BuildTargetList(x, y, range, MaxSlots, IconSize(carrier));
        int s = Slot(creature);
        for (int i = 1; i <= TargetCount; i++)
            if (_targets[i].Slot == s) return true;
        return false;
    }

    /// <summary>The dearest ground under the creature's own icon cells.</summary>
    public int TerrainUnder(EclCharacter c) => Probe(c, DirSelf).Ground;

    // The creatures in the target list built from a single cell at the radius.
    public IReadOnlyList<EclCharacter> Around(int x, int y, int radius)
    {
        BuildTargetList(x, y, radius, MaxSlots, 1);
        return ListedCreatures();
    }

    /// <summary>
    /// The creatures in the target list built from a creature's icon at the
    /// radius.
    /// </summary>
    public IReadOnlyList<EclCharacter> AroundCreature(EclCharacter c, int radius)
    {
        var (x, y) = Position(c);
        BuildTargetList(x, y, radius, MaxSlots, IconSize(c));
        return ListedCreatures();
    }

    /// <summary>
    /// CombatWalkLine on the arena: <paramref name="length"/> is the walked
    /// distance; false when the walk stopped short of the target.
    /// </summary>
    public bool Line(Fight fight, int fromX, int fromY, int toX, int toY, int range, out int length)
    {
        int tx = toX, ty = toY, dist = (ushort)range;
        bool walked = WalkLine(fromX, fromY, ref tx, ref ty, ref dist);
        length = dist;
        return walked;
    }

    /// <summary>CombatCreatureLook2: the ground and the creature one step
    /// in a direction, as Probe finds them.</summary>
    public (byte Ground, EclCharacter? Creature) Look(EclCharacter c, int direction)
    {
        var (slot, ground) = Probe(c, direction);
        return ((byte)ground, slot > 0 ? _creature[slot] : null);
    }

    /// <summary>CombatMovementCost — the arena's terrain table.</summary>
    public byte MoveCost(byte ground) => Tables.Cost(ground);

    /// <summary>A downed creature's body and the ground it lay on.</summary>
    public sealed record Body(EclCharacter? Creature, int X, int Y, byte Terrain);

    /// <summary>One target list entry.</summary>
    public readonly record struct Target(int Slot, int Dist, int Dir);
}
