namespace GoldBox.Core.Game;

using System.Collections.Generic;
using GoldBox.Core.Ecl;

/// <summary>
/// An encounter screen that answers from queued choices and records
/// every call it receives.
/// </summary>
public sealed class ScriptedEncounterUi : IEncounterUi
{
    public ScriptedEncounterUi(Queue<ushort>? choices = null)
    {
        // The given queue is kept, not copied, so a test can keep adding answers after
        // construction.
        Choices = choices ?? new Queue<ushort>();
        ParleyChoices = new Queue<ushort>();
        Calls = new List<string>();
    }

    /// <summary>The answers to the encounter prompt, in order.</summary>
    public Queue<ushort> Choices { get; }

    /// <summary>The answers to the parley prompt, in order.</summary>
    public Queue<ushort> ParleyChoices { get; }

    /// <summary>Every call received, as text.</summary>
    public List<string> Calls { get; }

    /// <summary>
    /// Whether a prompt with no queued answer stops the script rather
    /// than answering 0.
    /// </summary>
    public bool StopWhenInputMissing { get; set; }

    public void ShowEncounter(byte sprite, byte picture, int distance)
    {
        Calls.Add($"ShowEncounter {sprite} {picture} {distance}");
    }

    public void ShowPicture(byte picture, byte? head)
    {
        // A missing head is logged as "-".
        Calls.Add($"ShowPicture {picture} {head?.ToString() ?? "-"}");
    }

    public void RestoreView()
    {
        Calls.Add("RestoreView");
    }

    public void ViewRedrawn()
    {
        Calls.Add("ViewRedrawn");
    }

    public int ChooseEncounterAction(EncounterMenuKind kind, string text, int distance)
    {
        // The prompt text is not logged, only the kind and distance.
        Calls.Add($"EncounterMenu {kind} {distance}");
        if (Choices.TryDequeue(out var choice))
        {
            return choice;
        }

        // An empty queue answers 0 unless the flag asks the script to stop by throwing.
        if (StopWhenInputMissing)
        {
            throw new EclAwaitingInput("EncounterMenu");
        }

        return 0;
    }

    public void ShowEncounterMessage(EncounterMessage message)
    {
        Calls.Add($"Message {message}");
    }

    public int ChooseParleyAttitude()
    {
        Calls.Add("Parley");
        if (ParleyChoices.TryDequeue(out var choice))
        {
            return choice;
        }

        // Parley answers come from their own queue, and an empty one answers 0, continue.
        if (StopWhenInputMissing)
        {
            throw new EclAwaitingInput("Parley");
        }

        return 0;
    }

    public void LoadCombatIcon(byte picture, int slot)
    {
        Calls.Add($"LoadCombatIcon {picture} {slot}");
    }
}
