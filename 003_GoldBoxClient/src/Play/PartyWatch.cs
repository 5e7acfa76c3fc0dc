using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GoldBox.Client.Play;

/// <summary>The quality-of-life presets, run on each watch tick (client-only).</summary>
public sealed class PartyWatch
{
    private bool _wasInCombat;

    /// <summary>What the last watch identified (the consumer reports it).</summary>
    public int Identified { get; private set; }

    /// <summary>What the last watch topped up (one total across members).</summary>
    public int ToppedUp { get; private set; }
    /// <summary>What the last watch cleared after a fight.</summary>
    public int QuickCleared { get; private set; }

    /// <summary>One watch pass: after a fight, <see cref="PartyTools.QuickOff"/> clears the quick items; new items are
    /// identified when a member's item count changes; ammunition is topped up outside combat.</summary>
    public void Tick(EclParty party, bool inCombat, ClientSettings s)
    {
        // Counts are reset every pass, so they report only this tick.
        ToppedUp = QuickCleared = 0;
        Identified = 0;
        // The combat state is still tracked here, so the after-fight clear fires correctly once
        // settings and a party are present.
        if (s is null || party is null) { _wasInCombat = inCombat; return; }
        // Only the step from combat to out of combat clears the quick items.
        if (_wasInCombat && !inCombat && s.QuickOffAfterFight) QuickCleared = PartyTools.QuickOff(party.Members);
        _wasInCombat = inCombat;
        // Turning auto-identify off drops all baselines, so turning it on again never identifies
        // on the first sighting.
        if (s.AutoIdentify)
            foreach (var c in party.Members)
            {
                // a changed item count since the last tick is the cue; the first sighting only sets the baseline
                var has = _counts.TryGetValue(c, out var before);
                _counts[c] = c.Items.Count;
                if (has && before != c.Items.Count) Identified += PartyTools.IdentifyAll(c);
            }
        else _counts.Clear();
        if (s.AutoAmmoAmount > 0 && !inCombat)
            foreach (var c in party.Members)
            {
                var added = PartyTools.TopUpAmmo(c, s.AutoAmmoAmount, s.AutoAmmoMaxPlus);
                // Weight is recalculated only for a member who actually received ammunition.
                if (added > 0)
                {
                    ToppedUp += added;
                    GoldBox.Core.Game.Carrying.RecalculateWeight(c);
                }
            }
    }

    /// <summary>Item counts by character, by reference identity: a changed count is the cue to identify.</summary>
    private readonly Dictionary<EclCharacter, int> _counts = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);
}
