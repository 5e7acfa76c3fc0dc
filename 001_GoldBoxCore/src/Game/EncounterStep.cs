namespace GoldBox.Core.Game;

/// <summary>
/// The outcome of one encounter-menu choice: the ECL result ending the encounter,
/// whether the menu is offered again, whether the monster closes in, and the message
/// to show.
/// </summary>
public readonly record struct EncounterStep(
    EncounterResult? Result, bool Repeat, bool Approach, EncounterMessage? Message);
