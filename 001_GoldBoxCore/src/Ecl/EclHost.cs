using GoldBox.Core.Explore;

namespace GoldBox.Core.Ecl;

/// <summary>
/// Everything the interpreter needs from the world around it: the blocking menus, the encounter
/// machinery, the map and the party. The interpreter holds no game state of its own, so a host is
/// the whole difference between a replay harness, the headless engine and the port.
/// </summary>
public interface IEclHost
{
    /// <summary>The character index that means no selection.</summary>
    const int NoCharacter = -1;

    void Print(string text, bool clearFirst);

    void PrintReturn();

    void ClearBox();

    void Delay();

    ushort VerticalMenu(string prompt, IReadOnlyList<string> choices);

    ushort HorizontalMenu(IReadOnlyList<string> choices);

    int InputNumber();
    string InputString();

    void Who(string prompt);

    ushort Parley(ushort haughty, ushort sly, ushort nice, ushort meek, ushort abusive);

    ushort? EncounterMenu(EclEncounterMenu menu);

    void LoadCharacter(ushort index);

    void LoadMonster(ushort monster, ushort count, ushort picture);

    /// <summary>Sets the placed monster's distance and picture.</summary>
    void SetupMonster(ushort monster, ushort distance, ushort picture);

    void Approach();

    /// <summary>Clears all loaded monster slots.</summary>
    void ClearMonsters();

    ushort PartyStrength();

    EclPartyCheck CheckParty(ushort field, ushort effect);

    void Combat();

    void Treasure(IReadOnlyList<ushort> values);

    void Rob(ushort wholeParty, ushort moneyPercent, ushort itemChance);

    void Damage(ushort attack, ushort dice, ushort sides, ushort bonus, ushort extra);

    void SpriteOff();
    bool FindItem(ushort item);
    void AddNpc(ushort monster, ushort morale);

    (ushort Problem, ushort Spell)? Spell(ushort spell);

    void Picture(ushort picture);

    void LoadMap(int map);
    void LoadOutdoorPicture();

    /// <summary>Loads a wall set into a slot, or clears the slot when no set is given.</summary>
    void LoadWallSet(int slot, int? set);

    void Clock(ushort minutes);

    void Call(ushort routine);

    void Program(ushort program);

    void Protect(ushort address);

    ushort Random(ushort range);

    void ScriptChanging(ushort script);

    /// <summary>
    /// Runs the camp program and answers whether the camping was interrupted.
    /// </summary>
    bool ProgramCamp()
    {
        // By default camping is program 9 and is never reported as interrupted. A host that can
        // interrupt camping must replace this.
        Program(9);
        return false;
    }

    /// <summary>
    /// The default passes the tables, the animation flag and the random source through. Its lookup
    /// always answers null, and it supplies null for every other hook.
    /// </summary>
    void OverlandRecovery(OverlandRecoveryTables tables, bool animated, Func<ushort, ushort> random)
        => Explore.OverlandRecovery.Run(tables, animated,
            _ => null,
            random,
            null,
            null,
            null);

    /// <summary>
    /// The default only shows the Who prompt and always returns null, never a character index.
    /// </summary>
    int? PickCharacter(string prompt)
    {
        Who(prompt);
        return null;
    }

    /// <summary>
    /// The default reduces glyph drawing to a Protect of the same address and ignores the glyph
    /// bytes.
    /// </summary>
    void DrawGlyphs(ushort address, IReadOnlyList<byte> glyphs) => Protect(address);

    /// <summary>
    /// By default no character is created, and the caller always receives null.
    /// </summary>
    EclCharacter CreateNpc(ushort monster) => null;

    /// <summary>
    /// These notifications do nothing by default, so a host implements only the ones it wants to
    /// observe.
    /// </summary>
    void DamageReport(EclDamageReport report) { }

    void DamageApplied(EclCharacter target) { }
    void DamageEnd(bool partyKilled) { }

    void TextHome() { }

    void AdvanceClock(byte amount, byte unit) { }

    void CopyProtection() { }

    void ExperienceMessage(string memberName) { }
}

public readonly record struct EclPartyCheck(ushort Min, ushort Max, ushort Average, ushort Any);

public sealed record EclEncounterMenu(
    ushort Monster, ushort Distance, ushort Picture,
    ushort DestinationAddress,
    ushort[] Reactions,
    string[] DistanceTexts,
    ushort Move1, ushort Move2);
