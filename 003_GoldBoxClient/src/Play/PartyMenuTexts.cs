/*
 * Supplies the party menu's prompts, menu rows and word lists. Each one comes from the program
 * data's PartyMsg or CombatMsg texts, or from the client resources, with built-in English used
 * when the program or the text is missing. Menu rows are tried in order: the Amiga strings when
 * that view is on, then a program string, then the enum's name. Word lists and icon editor lines
 * are split into choices, with icon lines getting their face/hair or small/large word first.
 */
using GoldBox.Core.Game;
using GoldBox.Data.Por;
using System.Linq;

using EditorMenu = GoldBox.Core.Game.IconEditor.Menu;

namespace GoldBox.Client.Play;

/// <summary>The party management menu's words, from the program's texts with built-in fallbacks.</summary>
public sealed class PartyMenuTexts
{
    /// <summary>
    /// May be null; every read goes through ?. so a missing program yields the fallbacks.
    /// </summary>
    private readonly PorProgramData _program;
    private readonly ClientResources _resources;

    /// <param name="program">The program data (the <c>PartyMsg.*</c> texts and the menu rows).</param>
    public PartyMenuTexts(PorProgramData program, ClientResources resources)
    {
        _program = program; _resources = resources;
    }

    /// <summary>One party text by key (<c>PartyMsg.*</c>); null when the program has none.</summary>
    private string T(string key)
    {
        // A null program gives null here, which each caller replaces with its own default.
        return _program?.Text($"PartyMsg.{key}");
    }

    public string Text(string key) => T(key);

    /// <summary>The top menu's row <paramref name="i"/>, from resource <c>PartyMenu.*</c>.</summary>
    public string MenuItem(int i)
    {
        // Row i is read from program position 1561 + 42*i, up to 40 long, so row 2 reads at 1645;
        // an empty or null result falls through to the PartyMenuItem name.
        return AmigaView.On && AmigaView.Strings.TryGetValue($"PartyMenu.{i}", out var phrase) ? phrase : _program?.PascalString(1561 + (42 * i), 40) is { Length: > 0 } line ? line : ((PartyMenuItem)i).ToString();
    }

    public string ChooseFunction => T("ChooseFunction") ?? "PARTY: ";
    public string QuitToDos => T("QuitToDos") ?? "QUIT? ";
    public string KeepCharacter => T("KeepCharacter") ?? "KEEP? ";
    public string CharacterName => T("CharacterName") ?? "NAME: ";
    public string AreYouSure => T("AreYouSure") ?? "SURE? ";
    public string AddPrompt => T("AddPrompt") ?? "ADD: ";
    public string LoadWhich => T("LoadWhich") ?? "LOAD: ";
    public string IconOk => T("IconOk") ?? "ICON OK? ";
    public string ModifyPrompt => T("ModifyPrompt") ?? "MODIFY: ";
    /// <summary>
    /// Read only from the resources, with no fallback; trailing spaces are dropped.
    /// </summary>
    public string SaveWhich => _resources.Texts[Msg.SaveWhich].TrimEnd();
    public (System.Collections.Generic.List<string> Choices, string Name) SaveSlots => CampScreens.ParseMenu(_resources.Texts.Original(Msg.SaveSlots));

    public System.Collections.Generic.IReadOnlyList<string> AddExit => Words(T("AddExit"), ["ADD", "EXIT"]);
    public System.Collections.Generic.IReadOnlyList<string> KeepExit => Words(T("KeepExit"), ["KEEP", "EXIT"]);
    public System.Collections.Generic.IReadOnlyList<string> PortraitMenu => Words(T("PortraitMenu"), ["HEAD", "BODY", "KEEP"]);
    public System.Collections.Generic.IReadOnlyList<string> YesNo => Words(_program?.Text("CombatMsg.YesNo"), ["YES", "NO"]);

    /// <summary>The icon editor's menu line from the program (<see cref="IconEditor.MenuLine"/>), with built-in
    /// fallbacks; the face/hair and small/large words are filled in here.</summary>
    public (System.Collections.Generic.List<string> Choices, string Name) IconMenu(EditorMenu m, bool highNibble, bool offersSmall)
    {
        var line = _program?.PascalString(IconEditor.MenuLine(m), 40);
        var text = line is { Length: > 0 } ? line : m switch
        {
            EditorMenu.Main => "Parts tint-1 tint-2 Size Exit",
            EditorMenu.PartWheels => "Head Weapon Exit",
            EditorMenu.PartWheels2 => "Weapon Body .... Shield Arm Leg Exit",
            EditorMenu.NewOld => " Keep Exit",
            _ => "Next Prev Keep Exit"
        };
        // The length check keeps Remove(12, 4) in range. In the fallback, "Weapon Body " is 12
        // characters, so the "...." at positions 12 to 15 is replaced by Face or Hair depending on
        // highNibble.
        if (m == EditorMenu.PartWheels2 && text.Length >= 16)
            text = text.Remove(12, 4).Insert(12, highNibble ? (T("IconFace") ?? "Face") : (T("IconHair") ?? "Hair"));
        // The fallback begins with a space, so prefixing gives "Small Keep Exit" or "Large Keep
        // Exit".
        if (m == EditorMenu.NewOld)
            text = (offersSmall ? (T("IconSmall") ?? "Small") : (T("IconLarge") ?? "Large")) + text;
        return CampScreens.ParseMenu(text);
    }

    /// <summary>
    /// Takes the first space-separated word of menu row 10.
    /// </summary>
    public string Exit => AmigaView.Case(MenuItem(10).Split(' ')[0]);
    public string ViewPrompt => AmigaView.Case(_program?.Text("CombatMsg.ViewPrompt") ?? "VIEW:");

    /// <summary>A view row's word, from the program.</summary>
    public string ViewWord(ViewEntry e) => AmigaView.Case(e == ViewEntry.Name && AmigaView.RenameWord != null ? AmigaView.RenameWord : (_program?.Text($"CombatMsg.View{e}") ?? e.ToString()).Trim());

    public string DropForever(string name) => (T("Drop") ?? "DROP ") + name + (T("Forever") ?? "? ");
    /// <summary>
    /// With no YouDump text, the null concatenates as empty and the line starts with the name.
    /// </summary>
    public string DumpOutBack(string name) => T("YouDump") + name + (T("OutBack") ?? " IS GONE.");
    public string BidsFarewell(string name) => name + (T("BidsFarewell") ?? " IS GONE.");
    public string SighOfRelief(string name) => name + (T("SighOfRelief") ?? " STAYS.");
    public string CantModify(string name) => name + (T("CantModify") ?? " HAS EXPERIENCE: NO CHANGES.");
    /// <summary>The party page's stubs, said under their own names until the screen that will run them is built.</summary>
    public string NotBuilt(string what) => $"{what.ToUpperInvariant()}: NOT IN THIS BUILD YET.";
    public string NoSaves => "NO SAVED GAMES FOUND.";
    public string CouldNotLoad(char slot) => $"SAVE {slot} COULD NOT BE LOADED.";

    /// <summary>A player's race/sex/class/alignment, from the client's resources, with a numbered fallback.</summary>
    public string Race(int code) => _resources.Race(code) ?? $"RACE {code}";
    public string Gender(int g) => _resources.Gender(g) ?? (g == 0 ? "MALE" : "FEMALE");
    public string ClassName(int code) => _resources.ClassName(code) ?? $"CLASS {code}";
    /// <summary>
    /// Uses the same fallback rule as the other three: a null word yields the numbered text.
    /// </summary>
    public string Alignment(int a) => _resources.Alignment(a) is { } w ? w : $"ALIGNMENT {a}";

    private static System.Collections.Generic.IReadOnlyList<string> Words(string line, string[] fallback)
    {
        // A null or empty line returns the fallback array uncased. Otherwise repeated spaces
        // produce no empty words, and each word is passed through AmigaView.Case.
        return string.IsNullOrEmpty(line) ? fallback : [.. line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries).Select(AmigaView.Case)];
    }
}
