using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;

namespace GoldBox.Data.Por;

/// <summary>
/// The area layer of a game's host: the map and wall-set loads land in the game's area loop and
/// view art before the inner host hears of them, and every other call passes on to the inner host.
/// </summary>
public sealed class AreaHost(PorGame game, IEclHost inner) : IEclHost
{
    /// <summary>The host everything but the area's own loads passes on to.</summary>
    public IEclHost Inner { get; } = inner;

    /// <summary>Loads the map block into the area loop, from the current disk, then tells the inner host.</summary>
    public void LoadMap(int map)
    {
        game.Loop.LoadMap(map);
        Inner.LoadMap(map);
    }

    /// <summary>Loads a wall set of the current disk into the view art's slot (or empties the
    /// slot when no set is given), then tells the inner host.</summary>
    public void LoadWallSet(int slot, int? set)
    {
        game.Art.LoadWallSet(game.Memory.Disk, slot, set);
        Inner.LoadWallSet(slot, set);
    }

    /// <summary>The overland recovery, shown by the inner host.</summary>
    public void OverlandRecovery(OverlandRecoveryTables tables, bool animated, Func<ushort, ushort> random)
        => Inner.OverlandRecovery(tables, animated, random);

    public void Print(string text, bool clearFirst) => Inner.Print(text, clearFirst);
    public void PrintReturn() => Inner.PrintReturn();
    public void ClearBox() => Inner.ClearBox();
    public void Delay() => Inner.Delay();
    public ushort VerticalMenu(string prompt, IReadOnlyList<string> choices) => Inner.VerticalMenu(prompt, choices);
    public ushort HorizontalMenu(IReadOnlyList<string> choices) => Inner.HorizontalMenu(choices);
    public int InputNumber() => Inner.InputNumber();
    public string InputString() => Inner.InputString();
    public void Who(string prompt) => Inner.Who(prompt);
    public ushort Parley(ushort haughty, ushort sly, ushort nice, ushort meek, ushort abusive)
        => Inner.Parley(haughty, sly, nice, meek, abusive);
    public ushort? EncounterMenu(EclEncounterMenu menu) => Inner.EncounterMenu(menu);
    public void LoadCharacter(ushort index) => Inner.LoadCharacter(index);
    public void LoadMonster(ushort monster, ushort count, ushort picture) => Inner.LoadMonster(monster, count, picture);
    public void SetupMonster(ushort monster, ushort distance, ushort picture) => Inner.SetupMonster(monster, distance, picture);
    public void Approach() => Inner.Approach();
    public void ClearMonsters() => Inner.ClearMonsters();
    public ushort PartyStrength() => Inner.PartyStrength();
    public EclPartyCheck CheckParty(ushort field, ushort effect) => Inner.CheckParty(field, effect);
    public void Combat() => Inner.Combat();
    public void Treasure(IReadOnlyList<ushort> values) => Inner.Treasure(values);
    public void Rob(ushort wholeParty, ushort moneyPercent, ushort itemChance)
        => Inner.Rob(wholeParty, moneyPercent, itemChance);
    public void Damage(ushort attack, ushort dice, ushort sides, ushort bonus, ushort extra)
        => Inner.Damage(attack, dice, sides, bonus, extra);
    public void SpriteOff() => Inner.SpriteOff();
    public bool FindItem(ushort item) => Inner.FindItem(item);
    public void AddNpc(ushort monster, ushort morale) => Inner.AddNpc(monster, morale);
    public (ushort Problem, ushort Spell)? Spell(ushort spell) => Inner.Spell(spell);
    public void Picture(ushort picture) => Inner.Picture(picture);
    public void LoadOutdoorPicture() => Inner.LoadOutdoorPicture();
    public void Clock(ushort minutes) => Inner.Clock(minutes);
    public void Call(ushort routine) => Inner.Call(routine);
    public void Program(ushort program) => Inner.Program(program);
    public bool ProgramCamp() => Inner.ProgramCamp();
    public void Protect(ushort address) => Inner.Protect(address);
    public ushort Random(ushort range) => Inner.Random(range);
    public void ScriptChanging(ushort script) => Inner.ScriptChanging(script);
    public int? PickCharacter(string prompt) => Inner.PickCharacter(prompt);
    public EclCharacter CreateNpc(ushort monster) => Inner.CreateNpc(monster);

    // SlowDoorOpen's live frames go straight to the presenter: nothing is queued while
    // the command runs, and nothing may be queued or the queued animation would mask them.
    public void DrawGlyphs(ushort address, IReadOnlyList<byte> glyphs) => Inner.DrawGlyphs(address, glyphs);
    public void DamageReport(EclDamageReport report) => Inner.DamageReport(report);
    public void DamageApplied(EclCharacter target) => Inner.DamageApplied(target);
    public void DamageEnd(bool partyKilled) => Inner.DamageEnd(partyKilled);
    public void TextHome() => Inner.TextHome();
}
