using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Core.Sound;

namespace GoldBox.Client.Play;

/// <summary>The messages an applied effect puts on the bottom window for a
/// character who is not in a fight, and the pauses that follow them. Removal and
/// the effect's other consequences stay with the caller; these are the messages
/// only. Several of them are the fight log's own (<see cref="CombatText.HandlerMessage"/>).</summary>
public sealed class OutsideEffectMessages(TextWindow window, Func<PlayerRequest, object?> ask,
    Func<int> speed, CombatText texts, Func<bool> resting, Action<SoundCue>? cue = null, Action? framed = null,
    Action<EclCharacter>? revived = null, Action? listDrawn = null)
{
    /// <summary>Shows what <paramref name="e"/> says on the bottom window. Returns
    /// whether the event was handled here (the caller then skips its own pause).</summary>
    public bool Show(EclCharacter c, EffectEvent e, EffectHandlers? fx = null)
    {
        CombatText t = texts;
        switch (e)
        {
            // Removal: the wording only, without a pause — the removal itself
            // stays with the caller.
            case EffectEvent.Die: Message(c, t[CombatMsg.StatusPoisonDeath], pause: false); return true;
            case EffectEvent.Crumble: Message(c, t[CombatMsg.StatusCollapses], pause: false); return true;
            case EffectEvent.Melt: Message(c, t[CombatMsg.StatusRotsAway], pause: false); return true;
            case EffectEvent.Poison: Message(c, t[CombatMsg.StatusPoisonKilled], pause: false); return true;
            case EffectEvent.DeadForever: Message(c, t[CombatMsg.StatusDeadForever], pause: false); return true;
            case EffectEvent.HpDrain: Message(c, t[CombatMsg.StatusDrainKilled], pause: false); return true;
            case EffectEvent.Fall: Message(c, t[CombatMsg.StatusFallsDead], pause: false); return true;
            // Gaze reflection: the stoned sentence before the removal.
            case EffectEvent.GazeReflect: Message(c, t[CombatMsg.HandlerStoned], pause: false); return true;
            case EffectEvent.Bleed:
                // A character out of play gets the hit sound and an extra pause;
                // then the window is cleared and the list redrawn.
                if (c[FightRules.InPlay] == 0)
                {
                    // A character out of play gets two pauses in a row, with the hit sound before
                    // the first.
                    cue?.Invoke(SoundCue.CharacterHit);
                    Pause();
                }
                // Every bleed gets this pause; no name or text is drawn for it.
                Pause();
                Clear();
                listDrawn?.Invoke();
                return true;
            case EffectEvent.Rot: Message(c, t[CombatMsg.Rots], pause: true); return true;
            case EffectEvent.Drain:
                {
                    // Without handlers the drain counts as one level. A count of 0 or 1 both take
                    // the one-level wording.
                    int levels = fx?.DrainCount ?? 1;
                    // With 3 levels the line reads Drained, then "3" in invariant digits, then
                    // DrainedLevels.
                    Message(c, t[CombatMsg.Drained] + (levels > 1
                        ? levels.ToString(System.Globalization.CultureInfo.InvariantCulture) + t[CombatMsg.DrainedLevels]
                        : t[CombatMsg.DrainedOneLevel]), pause: true);
                    return true;
                }
            case EffectEvent.Revived:
                // The revived callback runs before the line is drawn. Only Hostile == 1
                // takes the hostile wording; any other value reads as an ally.
                revived?.Invoke(c);
                Message(c, t[c[FightRules.Hostile] == 1 ? CombatMsg.StatusRevivedEnemy
                    : CombatMsg.StatusRevived], pause: true);
                return true;
            case EffectEvent.Disease: Message(c, t[CombatMsg.HandlerDiseased], pause: true); return true;
            case EffectEvent.Bind: Message(c, t[CombatMsg.HandlerHeldFast], pause: true); return true;
            case EffectEvent.Drinker: Message(c, t[CombatMsg.HandlerSucksBlood], pause: true); return true;
            case EffectEvent.Fingers: Message(c, t[CombatMsg.HandlerRakes], pause: true); return true;
            case EffectEvent.Strength: Message(c, t[CombatMsg.HandlerStronger], pause: true); return true;
            default:
                // Sentences shared with the fight log, unless the effect carries
                // its own wording.
                if (fx?.EffectText == null && CombatText.HandlerMessage(e) is { } fightMessage)
                {
                    Message(c, t[fightMessage], pause: true);
                    return true;
                }
                break;
        }
        // Only events the named cases above did not take, and that got no shared sentence, reach
        // this switch.
        switch (e)
        {
            case EffectEvent.Sleep: Message(c, Cut40(t[CombatMsg.HandlerParalyzed]), pause: true); return true;
            // This still returns true, so the caller adds no pause either.
            case EffectEvent.WakeOrInaudible: return true; // nothing to show
            case EffectEvent.Suffocate: Message(c, t[CombatMsg.StatusEscapes], pause: true); return true;
            // No name is shown and the window is not cleared. At a speed whose pause is zero, this
            // line never appears.
            case EffectEvent.FailIfAirFilled: BottomLine(t[CombatMsg.HandlerAirClears]); return true;
            case EffectEvent.FailIfSmall: BottomLine(t[CombatMsg.HandlerNeedsGiantStrength]); return true;
            case EffectEvent.RecoverHp: Healed(c); return true;
            // Remove-curse: the host redraws the list.
            case EffectEvent.RemoveCurse: listDrawn?.Invoke(); return true;
            default: return false;
        }
    }

    /// <summary>Healing's line: one wording when the character is whole again, another
    /// when hit points are still missing; then the pause and the list redrawn.</summary>
    public void Healed(EclCharacter c)
    {
        Message(c, texts[c[283] == c[50] ? CombatMsg.FullyHealed : CombatMsg.PartiallyHealed], pause: true);
        listDrawn?.Invoke();
    }

    /// <summary>Cuts a string to its first 40 characters.</summary>
    private static string Cut40(string s) => s.Length <= 40 ? s : s[..40];

    /// <summary>The character's name and <paramref name="text"/> on the bottom
    /// window, one row lower while resting (otherwise after the frame callback),
    /// then the pause and the window cleared when asked.</summary>
    public void Message(EclCharacter c, string text, bool pause)
    {
        bool isResting = resting();
        // The name goes on row wtop + 1 and the text starts at wtop + 2. That is rows 18 and 19
        // normally, and 19 and 20 while resting, so Clear from row 18 covers both.
        int wtop = isResting ? 18 : 17;
        // The frame callback runs before the window is blanked, so anything it draws in rows 17 to
        // 22 is cleared again.
        if (!isResting) framed?.Invoke();
        window.ClearRect(1, wtop, 38, 22);
        window.Put(wtop + 1, 1, AmigaView.Case(c.Name), CombatChooser.NameColour(c));
        window.PrintIn(1, wtop + 2, 38, 22, text, true, 10);
        if (pause) { Pause(); Clear(); }
    }

    /// <summary>Blanks the bottom window.</summary>
    private void Clear() => window.ClearRect(1, 18, 38, 22);

    /// <summary>Waits the message pause for the current speed, if there is one.</summary>
    private void Pause()
    {
        TimeSpan gap = AmigaView.MessagePause(speed());
        // A zero pause sends no request at all.
        if (gap.Ticks > 0) ask(new DelayRequest(gap));
    }

    /// <summary>Waits the message pause with <paramref name="text"/> shown on the bottom line.</summary>
    private void BottomLine(string text)
    {
        TimeSpan gap = AmigaView.MessagePause(speed());
        if (gap.Ticks > 0) ask(new DelayRequest(gap) { BottomLine = (text, (byte)10) });
    }
}
