/*
 * Stands in for the game around the interpreter by answering each host request from prepared
 * queues and adding one text line per call to Calls. Input requests such as menus, numbers,
 * strings, parley, encounters and character picks first take a queued answer. When that queue is
 * empty, Pick either throws EclAwaitingInput under StopWhenInputMissing or draws from
 * AnswerFallback. Random draws follow their own chain of sources and are also recorded in
 * RandomLog, while TextBox keeps the printed text.
 */
using System.Globalization;
using System.Text;

namespace GoldBox.Core.Ecl;

/// <summary>
/// A host that follows a script: answers come from prepared queues and every call is logged.
/// The world state is deliberately minimal because the point is to watch an interpreter's own
/// control flow and memory writes without building a game.
/// </summary>
public sealed class ScriptedEclHost : IEclHost
{
    /// <summary>
    /// Random consults this generator after the override and the RandomValues queue; for a non-zero
    /// range it advances the seed once per draw.
    /// </summary>
    public TurboPascalRandom Rng { set; get; }
    public Random RandomFallback { set; get; }

    /// <summary>Returns a forced result for a range, or null to fall through to the other sources.</summary>
    public Func<ushort, ushort?> RandomOverride { set; get; }

    /// <summary>Picks answers when no queued answer is left.</summary>
    public Random AnswerFallback { set; get; }

    /// <summary>Fixed findings in call order, for replays that inherit the full game state.</summary>
    public Queue<bool> FindItemResults { get; } = new();

    public void DrawGlyphs(ushort address, IReadOnlyList<byte> glyphs)
    {
        Log(string.Create(CultureInfo.InvariantCulture, $"DrawGlyphs {address:X4} {string.Join(' ', glyphs)}"));
    }

    public Func<ushort, EclCharacter> NpcFactory { set; get; }

    public EclCharacter CreateNpc(ushort monster)
    {
        Log(string.Create(CultureInfo.InvariantCulture, $"CreateNpc {monster}"));
        // With no NpcFactory the result is null, although the call is still logged.
        return NpcFactory?.Invoke(monster);
    }

    public void DamageReport(EclDamageReport report)
    {
        Log(string.Create(CultureInfo.InvariantCulture,
            $"Damage {report.Target.Name} {report.Damage}{(report.Dies ? " dies" : "")}"));
    }

    public void DamageEnd(bool partyKilled) => Log(partyKilled ? "DamageEnd killed" : "DamageEnd");

    /// <summary>
    /// Requests are added here in call order. DamageApplied and TextHome are left to the interface
    /// defaults, so they add nothing.
    /// </summary>
    public List<string> Calls { get; } = [];
    /// <summary>
    /// Vertical and horizontal menus share this one queue, so answers must be queued in the order
    /// the menus are asked.
    /// </summary>
    public Queue<ushort> MenuChoices { get; } = new();
    public Queue<int> Numbers { get; } = new();
    public Queue<string> Strings { get; } = new();
    public Queue<ushort> RandomValues { get; } = new();
    public Queue<ushort> ParleyResults { get; } = new();
    public Queue<ushort> EncounterResults { get; } = new();
    public StringBuilder TextBox { get; } = new();
    public Queue<bool> CampInterrupted { get; } = new();

    public List<(ushort Range, ushort Result)> RandomLog { get; } = [];
    public Queue<int> CharacterPicks { get; } = new();

    private void Log(string s) => Calls.Add(s);

    /// <summary>
    /// count is the number of possible answers, and the fallback draws from 0 to count-1. A count
    /// of zero or a missing AnswerFallback yields 0; for example, Parley passes 5, so the fallback
    /// answers 0 to 4.
    /// </summary>
    private ushort Pick(int count, string request)
    {
        if (StopWhenInputMissing)
        {
            throw new EclAwaitingInput(request);
        }

        return AnswerFallback is not null && count > 0 ? (ushort)AnswerFallback.Next(count) : (ushort)0;
    }

    /// <summary>
    /// When set, a request with no queued answer throws EclAwaitingInput instead of picking.
    /// </summary>
    public bool StopWhenInputMissing { set; get; }

    public void Print(string text, bool clearFirst)
    {
        if (clearFirst) TextBox.Clear();
        TextBox.Append(text);
        Log((clearFirst ? "PrintClear " : "Print ") + text);
    }

    public void PrintReturn()
    {
        TextBox.Append('\n');
        Log("PrintReturn");
    }

    public void ClearBox() { TextBox.Clear(); Log("ClearBox"); }
    public void Delay() => Log("Delay");

    public ushort VerticalMenu(string prompt, IReadOnlyList<string> choices)
    {
        Log($"VerticalMenu {prompt} [{string.Join('|', choices)}]");
        // A queued value is returned as it is and is not checked against choices.Count.
        return MenuChoices.TryDequeue(out var v) ? v : Pick(choices.Count, "VerticalMenu");
    }

    public ushort HorizontalMenu(IReadOnlyList<string> choices)
    {
        Log($"HorizontalMenu [{string.Join('|', choices)}]");
        return MenuChoices.TryDequeue(out var v) ? v : Pick(choices.Count, "HorizontalMenu");
    }

    public int InputNumber()
    {
        Log("InputNumber");
        // Pick gets a count of 0 here, so without a queued number the answer is 0 unless
        // StopWhenInputMissing throws.
        return Numbers.TryDequeue(out var v) ? v : Pick(0, "InputNumber");
    }

    public string InputString()
    {
        Log("InputString");
        if (Strings.TryDequeue(out var v)) return v;
        // Pick is called only so that StopWhenInputMissing can throw; its number is discarded and
        // an empty string is returned.
        Pick(0, "InputString");
        return "";
    }

    public void Who(string prompt) => Log($"Who {prompt}");

    public ushort Parley(ushort haughty, ushort sly, ushort nice, ushort meek, ushort abusive)
    {
        Log($"Parley {haughty} {sly} {nice} {meek} {abusive}");
        return ParleyResults.TryDequeue(out var v) ? v : Pick(5, "Parley");
    }

    public ushort? EncounterMenu(EclEncounterMenu menu)
    {
        Log($"EncounterMenu {menu.Monster} {menu.Distance} {menu.Picture}");
        return EncounterResults.TryDequeue(out var v) ? v : Pick(5, "EncounterMenu");
    }

    public void LoadCharacter(ushort index) => Log($"LoadCharacter {index}");
    public void LoadMonster(ushort monster, ushort count, ushort picture) => Log($"LoadMonster {monster} {count} {picture}");
    public void SetupMonster(ushort monster, ushort distance, ushort picture) => Log($"SetupMonster {monster} {distance} {picture}");
    public void Approach() => Log("Approach");
    public void ClearMonsters() => Log("ClearMonsters");
    public ushort PartyStrengthValue { set; get; }
    public EclPartyCheck PartyCheckValue { set; get; }
    public ushort PartyStrength() { Log("PartyStrength"); return PartyStrengthValue; }
    public EclPartyCheck CheckParty(ushort field, ushort effect) { Log($"CheckParty {field} {effect}"); return PartyCheckValue; }
    public void Combat() => Log("Combat");
    public void Treasure(IReadOnlyList<ushort> values) => Log("Treasure " + string.Join(' ', values));
    public void Rob(ushort wholeParty, ushort moneyPercent, ushort itemChance) => Log($"Rob {wholeParty} {moneyPercent} {itemChance}");
    public void Damage(ushort attack, ushort dice, ushort sides, ushort bonus, ushort extra) => Log($"Damage {attack} {dice} {sides} {bonus} {extra}");
    public void SpriteOff() => Log("SpriteOff");

    public bool FindItem(ushort item)
    {
        Log($"FindItem {item}");
        if (FindItemResults.TryDequeue(out var v)) return v;
        // A missing finding never throws here: it flips a coin on AnswerFallback, or answers false
        // when there is no fallback.
        return AnswerFallback is not null && AnswerFallback.Next(2) == 1;
    }
    public void AddNpc(ushort monster, ushort morale) => Log($"AddNpc {monster} {morale}");
    public (ushort, ushort)? Spell(ushort spell) { Log($"Spell {spell}"); return null; }
    public void Picture(ushort picture) => Log($"Picture {picture}");

    public Action<int> MapLoaded { set; get; }
    public Action<int, int?> WallSetLoaded { set; get; }

    public void LoadMap(int map) { Log($"LoadMap {map}"); MapLoaded?.Invoke(map); }
    public void LoadOutdoorPicture() => Log("LoadOutdoorPicture");
    public void LoadWallSet(int slot, int? set)
    {
        // A null set is logged as "empty", and the callback then receives the same null.
        Log($"LoadWallSet {slot} {set?.ToString(CultureInfo.InvariantCulture) ?? "empty"}");
        WallSetLoaded?.Invoke(slot, set);
    }

    public void Clock(ushort minutes) => Log($"Clock {minutes}");
    public void AdvanceClock(byte amount, byte unit) => Log($"AdvanceClock {amount} {unit}");
    public void CopyProtection() => Log("CopyProtection");
    public void ExperienceMessage(string memberName) => Log("ExperienceMessage " + (memberName ?? "(party)"));

    public void Call(ushort routine) => Log($"Call {routine:X4}");

    public void Program(ushort program) => Log($"Program {program}");

    /// <summary>
    /// Logs the same text the interface default would log through Program(9). It then answers from
    /// CampInterrupted, or false when that queue is empty.
    /// </summary>
    public bool ProgramCamp() { Log("Program 9"); return CampInterrupted.Count > 0 && CampInterrupted.Dequeue(); }

    public void Protect(ushort address) => Log($"Protect {address:X4}");

    /// <summary>
    /// Sources are tried in order: RandomOverride, a queued RandomValues entry, Rng,
    /// RandomFallback, then 0. For example, range 6 with no override, an empty queue and Rng set
    /// gives the high word of Rng's new seed mod 6. An override answer leaves the queue untouched.
    /// </summary>
    public ushort Random(ushort range)
    {
        Log($"Random {range}");
        var forced = RandomOverride?.Invoke(range);
        var result = forced ??
            (RandomValues.TryDequeue(out var v) ? v :
            Rng?.Next(range) ??
            (range == 0 || RandomFallback is null ? (ushort)0 : (ushort)RandomFallback.Next(range)));
        RandomLog.Add((range, result));
        return result;
    }

    public void ScriptChanging(ushort script) => Log($"ScriptChanging {script}");

    /// <summary>
    /// Unlike the interface default, this does not call Who. It returns a queued pick; otherwise it
    /// throws under StopWhenInputMissing or returns null.
    /// </summary>
    public int? PickCharacter(string prompt)
    {
        Log("PickCharacter " + prompt);
        if (CharacterPicks.TryDequeue(out var v)) return v;
        if (StopWhenInputMissing)
        {
            throw new EclAwaitingInput("PickCharacter");
        }

        return null;
    }
}
