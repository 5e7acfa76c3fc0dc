namespace GoldBox.Core.Game;

using System.Collections.Generic;
using GoldBox.Core.Ecl;

/// <summary>
/// Fixed-size monster data loader.
/// </summary>
public interface IEncounterData
{
    /// <summary>
    /// Load a monster record.
    /// </summary>
    /// <param name="disk">The disk to read.</param>
    /// <param name="id">The creature id.</param>
    MonsterData Monster(int disk, int id);

    /// <summary>
    /// The link bytes of a creature's items.
    /// </summary>
    /// <param name="disk">The disk to read.</param>
    /// <param name="id">The creature id.</param>
    IReadOnlyList<byte[]> ItemList(int disk, int id);

    /// <summary>The random item table, when the loader has one.</summary>
    public IReadOnlyList<ushort> RandomItemTable => null;

    /// <summary>The portrait byte of one NPC record, when the loader knows it.</summary>
    public byte? NpcPortraitByte(int dsOffset) => null;
}

/// <summary>
/// Encounter presentation, faithful to the engine's calls.
/// </summary>
public interface IEncounterUi
{
    /// <summary>The encounter banner's two shown pictures: a monster sprite and the last monster's portrait.</summary>
    /// <param name="sprite">The sprite byte.</param>
    /// <param name="picture">The portrait byte.</param>
    /// <param name="distance">The current free view distance.</param>
    void ShowEncounter(byte sprite, byte picture, int distance);

    /// <summary>The portrait view (0x4699).</summary>
    /// <param name="picture">The picture byte.</param>
    /// <param name="head">The appended head creature index, when one applies.</param>
    void ShowPicture(byte picture, byte? head);

    /// <summary>
    /// Dismisses a portrait view back to its buffers, restoring the
    /// bottom box (0xbb83).
    /// </summary>
    void RestoreView();

    /// <summary>
    /// The encounter prompt and its buttons.
    /// </summary>
    /// <param name="distance">The current free view distance.</param>
    /// <param name="text">The response text (null leaves the box's own line).</param>
    /// <param name="kind">Which menu layout to show.</param>
    int ChooseEncounterAction(EncounterMenuKind kind, string text, int distance);

    /// <summary>A fixed bottom-box message that appears at the end of one
    /// encounter operation rather than at the client's next prompt.</summary>
    void ShowEncounterMessage(EncounterMessage message);

    /// <summary>
    /// Parley's attitude choice (0x153a).
    /// </summary>
    /// <returns>The driver's result byte: 2 attack, 1 concede, 0 continue</returns>
    int ChooseParleyAttitude();

    /// <summary>
    /// Loads a combat icon for later combat_display calls (0x1c2c).
    /// </summary>
    void LoadCombatIcon(byte picture, int slot);

    /// <summary>One creature's combat sprite, shown the same way as the encounter banner.</summary>
    public void ShowEncounterSprite(byte sprite, byte picture, int distance)
    {
        // By default a combat sprite is drawn exactly as the banner, so an implementer that
        // handles only ShowEncounter sees these calls as ShowEncounter. As a default interface
        // member, this is reached only through an IEncounterUi reference unless the class declares
        // its own.
        ShowEncounter(sprite, picture, distance);
    }

    /// <summary>A plain repaint of an unchanged screen; nothing by default.</summary>
    public void ViewRedrawn()
    {
    }
}

/// <summary>
/// The combat hooks the encounter engine calls.
/// </summary>
public interface ICombatRunner
{
    /// <summary>
    /// The real combat: rounds until one side is beaten, fled or
    /// parleyed.
    /// </summary>
    void Fight(EncounterState state);

    /// <summary>
    /// The victory share-out and its message screens.
    /// </summary>
    /// <param name="state">The won encounter's state.</param>
    /// <param name="outcome">The loot plan the encounter built.</param>
    void Loot(EncounterState state, AfterCombatOutcome outcome);

    /// <summary>The sequence shown when the whole party is destroyed.</summary>
    void PartyDestroyed(EncounterState state);

    /// <summary>Buy Equipment.</summary>
    void Shop(EncounterState state);

    /// <summary>Healing Temple.</summary>
    void Temple(EncounterState state);

    /// <summary>Runs a prepared fight directly.</summary>
    public void Fight(EncounterState state, Fight fight)
    {
        // This runs the prepared fight with a fixed argument of 1000 and never touches state.
        // Implementers that don't declare this overload, such as RecordingCombatRunner, run the
        // fight here instead of recording it. It is reached only through an ICombatRunner
        // reference.
        fight.Run(1000);
    }
}
