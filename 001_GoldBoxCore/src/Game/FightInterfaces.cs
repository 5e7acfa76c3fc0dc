using System;
using System.Collections.Generic;
using System.Linq;
using GoldBox.Core.Ecl;

namespace GoldBox.Core.Game;

/// <summary>
/// The situated-unit contract the fight engine works against: positions,
/// membership and distances on the combat grid. Headless callers can drive
/// move/range mechanics through the defaults without a full map. Mirrors
/// Kotlin FightInterfaces' FightMap group.
/// </summary>
public interface IFightMap : IFightGeometry
{
    // ---- position / membership ----
    (int X, int Y) Position(EclCharacter c);
    EclCharacter? At(int x, int y);
    bool OnMap(EclCharacter c);
    int DirectionToward(int fromX, int fromY, int toX, int toY);
    // Kotlin FightMap.distance.
    int Distance(int ax, int ay, int bx, int by);

    /// <summary>
    /// Kotlin FightMap.nearby(range): combatants within <paramref name="range"/>,
    /// the searcher first ("*** FIRST CHARACTER IS THE SEARCHER ***"), then
    /// distance-ordered, exact ties by roster order. FightSearch.Nearby routes here.
    /// </summary>
    IReadOnlyList<EclCharacter> Search(Fight fight, EclCharacter from, int range)
        => FightSearch.DefaultSearch(fight, from, range, OnMap);

    // ---- off-map display coordinates ----

    /// <summary>Kotlin FightMap.isOffMap(x, y). Default false.</summary>
    bool IsOffMap(int x, int y) => false;

    /// <summary>
    /// <c>placeMemberAt(c, xs, ys)</c>, minus the portrait/panel buffer write
    /// (display). Default false.
    /// </summary>
    bool Place(EclCharacter c, int x, int y) => false;

    // ---- geometry beyond adjacency ----

    /// <summary>
    /// Kotlin FightMap.line(fromX,fromY,toX,toY,range): the out length is twice
    /// the grid distance; the line succeeds when that length is within
    /// twice the range plus one.
    /// </summary>
    bool Line(Fight fight, int fromX, int fromY, int toX, int toY,
        int range, out int length)
    {
        int distance = Distance(fromX, fromY, toX, toY);
        // The out length is written even when the line fails.
        length = 2 * distance;
        // Length is always even, so this holds exactly when distance <= range, and the +1 never
        // adds reach. For example, range 3 gives a limit of 7: distance 3 gives 6 and passes,
        // while distance 4 gives 8 and fails.
        return length <= 2 * range + 1;
    }

    // ---- look / move costs ----

    /// <summary>
    /// Kotlin FightMap.look(c, direction): the found flag and the character in
    /// the neighbouring cell in <paramref name="direction"/>, null when the
    /// cell is empty or holds the looker itself.
    /// </summary>
    (byte Ground, EclCharacter? Creature) Look(EclCharacter c, int direction)
    {
        var (x, y) = Position(c);
        int[] dx = { 0, 1, 1, 1, 0, -1, -1, -1 };
        int[] dy = { -1, -1, 0, 1, 1, 1, 0, -1 };
        // Masking with 7 wraps any direction into the eight table entries, so 9 acts as 1 and -1
        // acts as 7. Index 0 steps y by -1, and each following index turns one step clockwise
        // through the neighbours.
        var o = At(x + dx[direction & 7], y + dy[direction & 7]);
        // The found flag is always 1, even for an empty cell. Only the looker's own occupant is
        // turned into null, so another character in that cell is still reported.
        return ((byte)1, o == c ? null : o);
    }

    /// <summary>
    /// Kotlin FightMap.moveCost(ground). No ground byte model in the port;
    /// default 1.
    /// </summary>
    byte MoveCost(byte ground) => 1;

    // ---- removal ----

    void Remove(EclCharacter c) { }
    /// <summary>
    /// By default, clearing the icon size is the same as removing the character.
    /// </summary>
    void ClearIconSize(EclCharacter c) => Remove(c);
}

/// <summary>
/// Capability interface: the full move/flee mechanic. FightRules.Move calls
/// this instead of itself, so every real-map concern (legality, cursor,
/// encounter, flee) layers on in the implementation, not the engine core.
/// </summary>
public interface IFightMoves
{
    /// <summary>Move one cell. Returns what the step did (never blocks on
    /// input — the caller resubmits with a chosen direction).</summary>
    StepResult Step(Fight fight, EclCharacter c, int direction);
    /// <summary>Kotlin FightMap.fleeMove: the one-cell move the retreat uses.
    /// Default false.</summary>
    bool Flee(Fight fight, EclCharacter c) => false;
}

/// <summary>
/// Capability interface: the whole cast mechanics.
/// </summary>
public interface IFightSpells
{
    /// <summary>Spells this caster can cast: enabled, castable in combat,
    /// affordable.</summary>
    IReadOnlyList<int> Castable(Fight fight, EclCharacter caster);
    /// <summary>
    /// Cast one spell. <paramref name="target"/>/<paramref name="square"/>
    /// are null when the caller doesn't know whose pick it is (auto-cast,
    /// auto-target); non-null when a human (or AI) already chose.
    /// </summary>
    bool Cast(Fight fight, EclCharacter caster, int spell,
        EclCharacter? target, (int X, int Y)? square);

    /// <summary>
    /// Kotlin spellCast's queueBuffer path: commit a spell whose targets were
    /// already resolved. Default routes the first <paramref name="targets"/>
    /// entry (or none) through the single-target <see cref="Cast"/> with no
    /// square, so headless/mock callers keep their scripted path fixed.
    /// </summary>
    bool CastOn(Fight fight, EclCharacter caster, int spell,
        IReadOnlyList<EclCharacter> targets)
        => Cast(fight, caster, spell, targets.Count > 0 ? targets[0] : null, null);

    /// <summary>
    /// Kotlin Character.continueCasting: the per-target handling applied to
    /// each <paramref name="targets"/> entry in turn. Default no-op false.
    /// </summary>
    bool ContinueCasting(Fight fight, EclCharacter caster, int spell,
        IReadOnlyList<EclCharacter> targets, (int X, int Y)? square) => false;

    /// <summary>
    /// Kotlin usableInCombat(spell). Default true.
    /// </summary>
    bool UsableInCombat(int spell) => true;
    /// <summary>The per-spell casting-time byte. Default 0.</summary>
    int CastingTime(int spell) => 0;
    /// <summary>Kotlin `aiInfo`: the spell's AI profile — (sourceOfDamage,
    /// categoryOfSpell, partyStatus). Default all zero.</summary>
    (byte SourceOfDamage, byte Category, byte PartyStatus) AiInfo(int spell) => (0, 0, 0);
    /// <summary>Kotlin `rangeMinusModifier`: the unmodified spell range.
    /// Default 0.</summary>
    int Range(Fight fight, EclCharacter caster, int spell) => 0;

    /// <summary>
    /// Kotlin AutoTarget's `healer` scan: find a wounded living teammate for
    /// a living healer. Default no-op false.
    /// </summary>
    bool FindCureTarget(Fight fight, EclCharacter caster) => false;

    /// <summary>Kotlin EFFECT.AUTOITEMS' automatic cast: no target and no
    /// square. The default routes through <see cref="Cast"/>.</summary>
    bool CastAuto(Fight fight, EclCharacter caster, int spell) => Cast(fight, caster,
        spell, null, null);

    /// <summary>
    /// Kotlin EFFECT.AUTOITEMS' item use. Default no-op.
    /// </summary>
    void UseItem(Fight fight, EclCharacter user, byte[] item) { }

    /// <summary>Resume the buffered cast with the caster's recorded spell,
    /// no targets and no square.</summary>
    bool ContinueCastingAuto(Fight fight, EclCharacter caster)
        => ContinueCasting(fight, caster, fight.Record(caster)[0], Array.Empty<EclCharacter>(), null);
}

/// <summary>Everything this port can't express; every call does nothing,
/// preserving current headless behavior exactly. Real classes override.</summary>
public sealed class NoFightMoves : IFightMoves
{
    /// <summary>
    /// A stateless shared instance, so one object serves every fight.
    /// </summary>
    public static readonly NoFightMoves Instance = new();
    /// <summary>
    /// Every step reports Blocked, so no move happens without a real implementation.
    /// </summary>
    public StepResult Step(Fight fight, EclCharacter c, int direction)
        => StepResult.Blocked;
}

public sealed class NoFightSpells : IFightSpells
{
    /// <summary>
    /// A stateless shared instance, so one object serves every fight.
    /// </summary>
    public static readonly NoFightSpells Instance = new();
    /// <summary>
    /// Casters with this default never have a spell to offer.
    /// </summary>
    public IReadOnlyList<int> Castable(Fight fight, EclCharacter caster)
        => Array.Empty<int>();
    /// <summary>
    /// Every cast fails, and the default CastOn, CastAuto and ContinueCasting paths fail through it
    /// too.
    /// </summary>
    public bool Cast(Fight fight, EclCharacter caster, int spell,
        EclCharacter? target, (int X, int Y)? square) => false;
}

/// <summary>
/// The search dispatcher's port (Kotlin FightSearch.kt). Every search routes
/// through <see cref="Nearby"/>; <see cref="DefaultSearch"/> (the
/// strategy-free inline the map instance and the no-map fallback share) and
/// <see cref="EnemiesNear"/> are its forms.
/// </summary>
public static class FightSearch
{
    /// <summary>
    /// Kotlin nearby(fight, from, range): dispatch through the fight's map
    /// instance when one is attached, else the strategy-free
    /// <see cref="DefaultSearch"/> (no map = fully-on-grid).
    /// <para/>
    /// The searcher comes first (included even out of range), then combatants
    /// in play within <paramref name="range"/>, ordered by (distance, index).
    /// </summary>
    public static IReadOnlyList<EclCharacter> Nearby(Fight fight, EclCharacter from, int range)
        => fight.Map == null
            ? DefaultSearch(fight, from, range,
                static _ => true)
            : fight.Map.Search(fight, from, range);

    /// <summary>
    /// The same onMap predicate filters both the searcher and every other combatant. Nearby passes
    /// an always-true predicate when the fight has no map.
    /// </summary>
    public static IReadOnlyList<EclCharacter> DefaultSearch(Fight fight,
        EclCharacter from, int range, Func<EclCharacter, bool> onMap)
    {
        var list = new List<EclCharacter>();
        // The searcher goes first regardless of range or InPlay, but only if onMap accepts it. It
        // is then excluded by reference below, so it never appears twice.
        if (onMap(from)) list.Add(from);
        // The roster index is captured before filtering, so equal distances keep roster order.
        // Distance comes from fight.Geometry, not from this map's Distance. A negative range
        // leaves at most the searcher.
        list.AddRange(fight.List
            .Select((c, i) => (c, i))
            .Where(t => !ReferenceEquals(t.c, from) && t.c[FightRules.InPlay] != 0
                && onMap(t.c))
            .Select(t => (t.c, t.i, D: fight.Geometry.Distance(from, t.c)))
            .Where(t => t.D <= range)
            .OrderBy(t => t.D).ThenBy(t => t.i)
            .Select(t => t.c));
        return list;
    }

    /// <summary>The opposite hostile side: party (0) targets monsters (1) and
    /// vice versa.</summary>
    public static byte EnemySide(EclCharacter c)
        => (byte)(c[FightRules.Hostile] == 0 ? 1 : 0);

    /// <summary>
    /// Kotlin enemiesNear(fight, range), uncached: the combatants
    /// <see cref="Nearby"/> finds that belong to the opposite hostile side.
    /// </summary>
    public static List<EclCharacter> EnemiesNear(Fight fight, EclCharacter c, int range)
    {
        // For any nonzero Hostile the enemy side is 0, so the searcher's own Hostile value never
        // equals side. That means the searcher that Nearby puts first is always dropped here.
        byte side = EnemySide(c);
        return Nearby(fight, c, range)
            .Where(x => x[FightRules.Hostile] == side)
            .ToList();
    }
}
