namespace GoldBox.Core.Game;

using System.Collections.Generic;

/// <summary>
/// A combat runner that only records what it was asked to do.
/// </summary>
public sealed class RecordingCombatRunner : ICombatRunner
{
    public void Fight(EncounterState state)
    {
        // Only the monster count is logged. No fight runs, so the state is left as it came.
        Calls.Add($"Fight {state.Monsters.Count}");
    }

    public void Loot(EncounterState state, AfterCombatOutcome outcome)
    {
        // Only the experience share is logged.
        Calls.Add($"Loot {outcome.ExperienceShare}");
    }

    public void PartyDestroyed(EncounterState state)
    {
        Calls.Add("PartyDestroyed");
    }

    public void Shop(EncounterState state)
    {
        Calls.Add("Shop");
    }

    public void Temple(EncounterState state)
    {
        Calls.Add("Temple");
    }

    /// <summary>Every call received, as text.</summary>
    public List<string> Calls { get; } = new List<string>();
}
