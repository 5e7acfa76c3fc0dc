using System;
using System.Collections.Generic;
using System.Linq;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;

namespace GoldBox.Client.Play;

/// <summary>
/// A rest in camp, minute by minute: the clock and the effects run on, every interval a roll may
/// wake the party, every full day of rest heals a hit point, and the members learn their marked
/// spells and copy their marked scrolls as the preparation time passes.
/// </summary>
public sealed class CampRest
{
    /// <summary>Minutes between two wake rolls (one twelfth of an hour).</summary>
    public const int IntervalMinutes = 5;

    /// <summary>The wake roll: one in twenty on a d100.</summary>
    public const int WakeChance = 5;

    /// <summary>Minutes of rest that heal one hit point.</summary>
    public const int HealMinutes = 24 * 60;

    /// <summary>Preparation runs in quarter hours: the base hours, then a quarter per spell level.</summary>
    public const int QuarterMinutes = 15;

    private readonly EclMemory _memory;
    private readonly CampState _state;
    private readonly CampSpells _spells;
    private readonly Func<ushort, ushort> _random;
    private readonly Action<EclCharacter, byte[]> _removeEffect;
    private readonly Action<EclCharacter> _restoreHp;

    public CampRest(EclMemory memory, CampState state, CampSpells spells, Func<ushort, ushort> random,
        Action<EclCharacter, byte[]> removeEffect, Action<EclCharacter> restoreHp)
    {
        _memory = memory;
        _state = state;
        _spells = spells;
        _random = random;
        _removeEffect = removeEffect;
        _restoreHp = restoreHp;
    }

    internal EclMemory Memory => _memory;
    internal CampSpells Spells => _spells;
    private IReadOnlyList<EclCharacter> Members =>
        _memory.Party?.Members ?? (IReadOnlyList<EclCharacter>)Array.Empty<EclCharacter>();

    /// <summary>
    /// The Rest command: the rest time starts at what the longest preparation needs (when none is
    /// left from before), the player sets it, and the rest runs. True only when something woke the
    /// party, which ends the camp; false when the time ran out, the player stopped or left.
    /// </summary>
    public bool RestForPreparation(ICampRestUi ui)
    {
        int need = PreparationMinutes();
        if (!_state.RestTimeLeft) SetRestTime(need);
        if (!ui.ChooseRestTime(new RestTimeMenu(_state, _memory.Party))) return false;
        return Rest(ui);
    }

    /// <summary>Rests exactly as long as the marked spells need, without the menu; true when woken.</summary>
    internal bool RestForSpells(ICampRestUi ui)
    {
        SetRestTime(PreparationMinutes());
        return _state.RestTimeLeft && Rest(ui);
    }

    /// <summary>The longest preparation in the party, in minutes (each member's hours are set on the way).</summary>
    private int PreparationMinutes()
    {
        int need = 0;
        foreach (var c in Members) need = Math.Max(need, _spells.PrepMinutes(c));
        return need;
    }

    /// <summary>Puts minutes into the rest time fields: minutes, tens, hours and days.</summary>
    private void SetRestTime(int minutes)
    {
        var t = _state.RestTime;
        Array.Clear(t);
        t[CampTime.Minutes] = (ushort)(minutes % 10);
        t[CampTime.TenMinutes] = (ushort)(minutes / 10 % 6);
        t[CampTime.Hours] = (ushort)(minutes / 60 % 24);
        t[CampTime.Days] = (ushort)Math.Min(99, minutes / HealMinutes);
    }

    private bool Rest(ICampRestUi ui)
    {
        var members = Members;
        StartTimers(members);
        ui.ShowRestTime();
        int rested = 0;
        while (_state.RestTimeLeft)
        {
            if (ui.StopAsked()) return false;
            CampTime.Decrement(_state, 1, CampTime.Minutes, _memory.Party!);
            CampTime.Advance(_memory, _state, CampTime.Minutes, 1, _removeEffect);
            ui.ShowRestTime();
            if (++_state.IntervalTicks >= IntervalMinutes)
            {
                _state.IntervalTicks = 0;
                if (_random(100) < WakeChance)
                {
                    ui.Interrupted();
                    return true;
                }
            }
            if (++_state.HealTicks >= HealMinutes)
            {
                _state.HealTicks = 0;
                Heal(ui, members);
            }
            if (++rested % QuarterMinutes == 0) Prepare(ui, members);
        }
        return false;
    }

    /// <summary>
    /// Each member's timer, in quarter hours, up to the first marked spell: the base hours
    /// (CampSpells.PrepMinutes) and the spell's level. Zero for a member with nothing marked.
    /// </summary>
    private void StartTimers(IReadOnlyList<EclCharacter> members)
    {
        Array.Clear(_state.PrepTimers);
        for (int i = 0; i < members.Count && i < _state.PrepTimers.Length; i++)
        {
            var c = members[i];
            int first = FirstMarked(c);
            if (first > 0) _state.PrepTimers[i] = (byte)(c[CampSpells.PrepHours] * 4 + first);
        }
    }

    /// <summary>The level of the first spell marked to learn, else of the first marked to copy; 0 for none.</summary>
    private int FirstMarked(EclCharacter c)
    {
        // With done already true the Finish calls only report the next marked level.
        bool peek = true;
        int level = _spells.FinishMemorise(c, ref peek, (_, _) => { });
        if (level > 0) return level;
        peek = true;
        return _spells.FinishScribe(c, ref peek, (_, _) => { });
    }

    /// <summary>A quarter hour has passed: each member whose timer runs out finishes one spell and times the next.</summary>
    private void Prepare(ICampRestUi ui, IReadOnlyList<EclCharacter> members)
    {
        for (int i = 0; i < members.Count && i < _state.PrepTimers.Length; i++)
        {
            if (_state.PrepTimers[i] == 0 || --_state.PrepTimers[i] > 0) continue;
            var c = members[i];
            bool done = false;
            int next = _spells.FinishMemorise(c, ref done, ui.Memorised);
            // Spells to learn come first; the scrolls follow once none is left.
            if (!done) next = _spells.FinishScribe(c, ref done, ui.Scribed);
            else if (next == 0) next = FirstMarked(c);
            _state.PrepTimers[i] = (byte)next;
            if (next == 0) c[CampSpells.PrepHours] = 0;
        }
    }

    /// <summary>A day of rest: every member heals a point; once everyone is whole the party hears it.</summary>
    private void Heal(ICampRestUi ui, IReadOnlyList<EclCharacter> members)
    {
        bool anyone = false;
        foreach (var c in members)
        {
            byte before = c[FightRules.Hp];
            _restoreHp(c);
            if (c[FightRules.Hp] != before) anyone = true;
        }
        if (anyone && !members.Any(Wounded)) ui.PartyHealed(true, true);
    }

    /// <summary>A member below the maximum whose state lets hit points come back.</summary>
    internal static bool Wounded(EclCharacter c) =>
        c[FightRules.Hp] < c[FightRules.HpMax] && Array.IndexOf(EffectHandlers.HealableStatus, c[FightRules.Status]) >= 0;
}
