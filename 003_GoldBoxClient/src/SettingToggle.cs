/*
 * Builds the rows of the settings pages: each SettingToggle holds a label, a fixed list of words
 * and two delegates, one reading the current choice from ClientSettings as an index and one
 * writing a new index back. The static factories wire each option to its settings field, and every
 * setter they build stores the value, runs any apply action with it, and then calls the given save
 * action, or ClientSettings.Save when none is given. A screen draws a row from Row, Help and
 * ExplanationFor and changes it with Flip or Step. Rows built with a shown-text function and an
 * Opens factory show a computed value instead and hand the host a screen of their own. The index
 * is read through the getter each time, so a row reflects settings changed elsewhere.
 */
using System.Globalization;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Client.Screens;
using GoldBox.Core.Game;
using GoldBox.Core.Explore;
using GoldBox.Data.Module.Por;

namespace GoldBox.Client;

/// <summary>
/// One option among the settings. It is an on/off flag or a word picked from a fixed list, and it is saved
/// at once when changed. It can also be a row that opens a page of its own.
/// </summary>
public sealed class SettingToggle
{
    /// <summary>
    /// The words in step order, copied at construction. Index clamps into this array and Step wraps
    /// around its length, so it needs at least one word; every constructor call here passes one or
    /// more.
    /// </summary>
    private readonly string[] _words;
    /// <summary>
    /// Reads the current choice from the settings as a position in _words. It is called on each
    /// read of Index, Value or Row, so nothing is cached.
    /// </summary>
    private readonly Func<int> _get;
    /// <summary>
    /// Takes the new position from Step. Each factory's setter writes the settings field and saves,
    /// so one step means one save.
    /// </summary>
    private readonly Action<int> _set;
    /// <summary>
    /// Set only by the opening-row constructor; when it is present, Row shows its text instead of a
    /// word.
    /// </summary>
    private readonly Func<int, string>? _shown;

    /// <summary>The words of the difficulty option: off, then the five levels.</summary>
    public static readonly string[] DifficultyWords = ["ORIGINAL", "NOVICE", "SQUIRE", "VETERAN", "ADEPT", "CHAMPION"];

    /// <summary>The counts automatic ammunition steps through; 0 is off.</summary>
    public static readonly int[] AmmoAmounts = [0, 20, 50, 99];

    /// <summary>The width of a setting's row: label, separator and value.</summary>
    public const int RowWidth = 35;

    /// <summary>The automap options, in their shown order.</summary>
    public static IReadOnlyList<SettingToggle> AutomapGroup(ClientSettings settings, Action? saved = null) =>
    [
        AutomapFlag("AUTOMAP", () => settings.Automap, v => settings.Automap = v, saved ?? settings.Save,
            [
                "RECORD THE SQUARES SEEN. M, L3 OR A",
                "RIGHT CLICK ON THE VIEW OPENS THE MAP",
            ],
            "RECORDS THE SQUARES THE PARTY SEES, WITH WALLS, DOORS AND YOUR NOTES. ON THE COMMAND LINE, M OR A RIGHT CLICK ON THE VIEW OPENS THE MAP; EXPORT PNG SAVES IT. NO MAP WHERE THE GAME SHOWS NO AREA MAP. OFF IS THE ORIGINAL GAME. OURS, AFTER THE GOLD BOX COMPANION (GBC).",
            "RECORDS THE SQUARES THE PARTY SEES, WITH WALLS, DOORS AND YOUR NOTES. ON THE COMMAND LINE, L3 (OR HOLD BACK: QUICK MENU) OPENS THE MAP; EXPORT PNG SAVES IT. NO MAP WHERE THE GAME SHOWS NO AREA MAP. OFF IS THE ORIGINAL GAME. OURS, AFTER THE GOLD BOX COMPANION (GBC)."),
        AutomapFlag("MAP EVERYWHERE", () => settings.AutomapEverywhere, v => settings.AutomapEverywhere = v, saved ?? settings.Save,
            [
                "AUTOMAP ALSO WHERE THE GAME SHOWS",
                "NO AREA MAP (OFF: THE GAME'S LIMITS)",
            ],
            "THE GAME REFUSES ITS AREA MAP IN SOME PLACES, AND THE AUTOMAP FOLLOWS IT THERE (NO MAP HERE). ON: THE AUTOMAP AND ITS PANEL SHOW THE MAP THERE TOO. NEEDS AUTOMAP ON. OFF KEEPS THE ORIGINAL GAME'S LIMIT. OURS, AFTER THE GOLD BOX COMPANION (GBC)."),
        AutomapFlag("REVEAL MAP", () => settings.AutomapReveal, v => settings.AutomapReveal = v, saved ?? settings.Save,
            [
                "CHEAT: THE AUTOMAP SHOWS THE WHOLE",
                "MAP, SEEN OR NOT",
            ],
            "A CHEAT: THE AUTOMAP DRAWS EVERY SQUARE OF THE MAP, SEEN OR NOT. NOTHING IS RECORDED, SO TURNED OFF AGAIN IT SHOWS ONLY WHAT THE PARTY HAS SEEN. NEEDS AUTOMAP ON. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC)."),
        AutomapFlag("AUTOMAP PANEL", () => settings.AutomapPanel, v => settings.AutomapPanel = v, saved ?? settings.Save,
            [
                "A WIDE WINDOW SHOWS THE AUTOMAP",
                "BESIDE THE GAME SCREEN",
            ],
            "IN A WINDOW WIDE ENOUGH, THE AUTOMAP OF THE PARTY'S MAP IS DRAWN BESIDE THE GAME AT THE GAME'S SCALE; THE WINDOW WIDENS TO MAKE ROOM. WITHOUT ROOM IT IS LEFT OUT (SEE SHRINK TO FIT). NEEDS AUTOMAP ON. OFF IS THE ORIGINAL GAME. OURS, AFTER THE GOLD BOX COMPANION (GBC)."),
        AutomapExportFolder(settings, saved),
    ];

    /// <summary>
    /// The folder the automap's PNG export writes to. The row shows the chosen folder or DEFAULT, and
    /// confirming opens a folder picker.
    /// </summary>
    public static SettingToggle AutomapExportFolder(ClientSettings settings, Action? saved = null) =>
        new("EXPORT FOLDER",
            width => settings.AutomapExportFolder is { Length: > 0 } folder ? FolderBrowser.Shorten(folder, width) : "DEFAULT",
            (font, host) => new FolderPickerScreen(font, host,
                settings.AutomapExportFolder is { Length: > 0 } current ? current : AutomapSession.DefaultExportFolder,
                chosen =>
                {
                    // Stores whatever the picker reports and saves at once. The row shows DEFAULT
                    // again whenever the stored folder is null or empty.
                    settings.AutomapExportFolder = chosen;
                    (saved ?? settings.Save)();
                },
                "EXPORT FOLDER", "DEFAULT (SAVES FOLDER/AUTOMAP)", "maps", true, true, null),
            ["WHERE EXPORT PNG WRITES THE MAPS;", "CONFIRM OPENS THE FOLDER PICKER"])
        {
            // No PadExplanation is set, so ExplanationFor gives a gamepad this same text.
            Explanation = "WHERE THE AUTOMAP'S EXPORT PNG WRITES ITS PICTURES. DEFAULT: AN AUTOMAP FOLDER IN THE SAVES FOLDER. CONFIRM OPENS A FOLDER PICKER: OPEN FOLDERS, MAKE A NEW ONE, THEN USE THIS FOLDER, OR DEFAULT. OURS: NO GOLD BOX GAME HAS AN AUTOMAP.",
        };

    /// <summary>One automap flag as a toggle row, its OFF/ON explanation carried to both inputs.</summary>
    private static SettingToggle AutomapFlag(
        string label, Func<bool> get, Action<bool> set, Action saved, IReadOnlyList<string> help,
        string explanation = "", string padExplanation = "") =>
        new(label, ["OFF", "ON"], () => get() ? 1 : 0, i => { set(i != 0); saved(); }, help)
        {
            // Both texts pass through unchanged. An empty pad text makes ExplanationFor fall back
            // to the plain one on a controller, and an empty plain text falls back to the joined
            // help lines.
            Explanation = explanation,
            PadExplanation = padExplanation,
        };

    /// <summary>The camp-fix option (OFF, CURSE, POOLS).</summary>
    public static SettingToggle Fix(ClientSettings settings, Action? saved = null) =>
        new("CAMP FIX", ["OFF", "CURSE", "POOLS"],
            () => !settings.CampFix ? 0 : settings.CampFixPools ? 2 : 1,
            i =>
            {
                // Index 0 clears both flags, 1 sets the fix alone and 2 sets both. The getter
                // reads the pools flag only when the fix flag is on, so a stored pools flag with
                // the fix off still reads as 0, OFF.
                settings.CampFix = i != 0;
                // Written for every index, so stepping back from POOLS to CURSE (2 to 1) clears
                // the pools flag rather than leaving it set.
                settings.CampFixPools = i == 2;
                (saved ?? settings.Save)();
            },
            ["CAMP F: CLERICS HEAL OVER A REST;", "POOLS ALSO CURES THE BLIND, CURSED"])
        {
            // Stepping forward from POOLS wraps to OFF: (2 + 1) % 3 = 0, which clears both flags
            // in one save.
            Explanation = "ADDS FIX TO THE CAMP MENU: CLERICS HEAL THE PARTY WITH CURE LIGHT WOUNDS OVER A REST AND KEEP THEIR SPELLS; AN ENCOUNTER CAN INTERRUPT IT. CURSE: AS CURSE OF THE AZURE BONDS. POOLS: AS POOLS OF DARKNESS, ALSO CURING BLINDNESS AND CURSES, WITH A SECOND ROUND OF CURES. OFF IS THE ORIGINAL GAME.",
        };

    /// <summary>
    /// The spell-sets switch (OFF, ON). It adds camp entries that store the memorized spells and make a
    /// stored set pending again.
    /// </summary>
    public static SettingToggle SpellSets(ClientSettings settings, Action? saved = null) =>
        new("SPELL SETS", ["OFF", "ON"],
            () => settings.CampSpellSets ? 1 : 0,
            i => { settings.CampSpellSets = i != 0; (saved ?? settings.Save)(); },
            ["CAMP SETS: STORE THE MEMORIZED SPELLS,", "RESTORE THEM TO MEMORIZE (GBC)"])
        {
            // Index 1 maps to CampSpellSets true; there is no apply action, so the new value
            // reaches only the settings and the save.
            Explanation = "ADDS SETS TO THE CAMP MENU. STORE KEEPS EACH MEMBER'S MEMORIZED SPELLS. RESTORE MAKES THE STORED SPELLS PENDING AGAIN, AS MEMORIZE WOULD; THE NEXT REST MEMORIZES THEM IN THE USUAL TIME. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC). GBC RESTORES AT ONCE; HERE THE REST IS KEPT.",
        };

    /// <summary>
    /// The rest switch (OFF, ON). When it is on, spells cast since the last rest are memorized again at
    /// the next camp rest.
    /// </summary>
    public static SettingToggle RestRememorise(ClientSettings settings, Action? saved = null) =>
        new("REST MEMORIZES", ["OFF", "ON"],
            () => settings.CampRestRememorise ? 1 : 0,
            i => { settings.CampRestRememorise = i != 0; (saved ?? settings.Save)(); },
            ["ON: A CAMP REST MEMORIZES AGAIN THE", "SPELLS CAST SINCE (LATER GAMES)"])
        {
            // One text serves keyboard and pad, since no PadExplanation is set.
            Explanation = "ON: A CAST SPELL STAYS IN ITS SLOT AS PENDING, SO THE NEXT CAMP REST MEMORIZES IT AGAIN WITHOUT THE MEMORIZE MENU, IN THE USUAL TIME. OFF: A CAST SPELL IS GONE UNTIL MEMORIZED AGAIN, AS THE ORIGINAL GAME. FROM POOLS OF DARKNESS.",
        };

    /// <summary>The weapon-sets switch (OFF, ON): a melee set and a missile set, swapped in a fight.</summary>
    public static SettingToggle WeaponSets(ClientSettings settings, Action? saved = null) =>
        new("WEAPON SETS", ["OFF", "ON"],
            () => settings.WeaponSets ? 1 : 0,
            i => { settings.WeaponSets = i != 0; (saved ?? settings.Save)(); },
            ["MELEE AND MISSILE WEAPONS BOTH READY;", "FIGHT MENU FIRE SWAPS TO THE MISSILE"])
        {
            // The keyboard and pad texts differ only in the keys they name; ExplanationFor picks
            // the pad text when the shown device is a gamepad.
            Explanation = "OFF: ONE READIED WEAPON, AS THE ORIGINAL. ON: A MELEE SET (WEAPON, SHIELD) AND A MISSILE SET. FIGHT MENU FIRE (F) READIES THE MISSILE SET AND AIMS; AIM BESIDE AN ENEMY READIES THE MELEE SET. SWAPS ARE FREE. ITEMS PAGE: M MARKS MELEE OR SHIELD, F MISSILE; UNMARKED: THE BEST. NO GOLD BOX GAME HAS IT.",
            PadExplanation = "OFF: ONE READIED WEAPON, AS THE ORIGINAL. ON: A MELEE SET (WEAPON, SHIELD) AND A MISSILE SET. FIGHT MENU FIRE (X) READIES THE MISSILE SET AND AIMS; AIM BESIDE AN ENEMY READIES THE MELEE SET. SWAPS ARE FREE. ITEMS PAGE: L3 STEPS AN ITEM'S MARK; UNMARKED: THE BEST. NO GOLD BOX GAME HAS IT.",
        };

    /// <summary>
    /// The pad row. It shows which pad drives the game, and confirming opens the list of connected pads
    /// to pick one.
    /// </summary>
    public static SettingToggle Pad(
        ClientSettings settings, Func<IReadOnlyList<PadInfo>> pads, Func<int, Microsoft.Xna.Framework.Input.GamePadState> state,
        Func<int?> active, Action<PadChoice>? apply = null, Action? saved = null) =>
        new("PAD", width => Fit(PadSelection.Shown(pads(), settings.PadChoice), width),
            (font, host) => new PadPickerScreen(
                font, host, pads, state, active, settings.PadChoice,
                chosen =>
                {
                    // The pick is stored first, so the apply action and the save both see it.
                    settings.Pad = chosen;
                    // Apply is optional; without it the new pad is only stored and saved.
                    apply?.Invoke(chosen);
                    (saved ?? settings.Save)();
                }),
            [
                "WHICH PAD DRIVES THE GAME; AUTO: THE",
                "FIRST CONNECTED; CONFIRM OPENS A LIST",
            ])
        {
            // The row text comes from PadSelection.Shown over the current pad list, cut by Fit to
            // the width Row offers.
            Explanation = "WHICH CONTROLLER DRIVES THE GAME. AUTO: THE FIRST ONE CONNECTED. CONFIRM OPENS A LIST OF THE CONNECTED PADS; A OR START ON ANOTHER PAD PICKS THAT PAD AT ONCE. A CHOSEN PAD THAT IS UNPLUGGED GIVES WAY TO AUTO'S PICK UNTIL IT IS BACK. AUTO IS THE DEFAULT. OURS: NO GOLD BOX GAME READS A PAD.",
        };

    /// <summary>
    /// Cuts s to at most n characters and returns s itself when it already fits. Row always offers
    /// at least 4, so n is never negative here.
    /// </summary>
    private static string Fit(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>An on/off flag given by its two words.</summary>
    public SettingToggle(string label, string offWord, string onWord, Func<bool> get, Action<bool> set)
        : this(label, [offWord, onWord], () => get() ? 1 : 0, i => set(i != 0)) { }

    /// <summary>
    /// The option's long description. When it is empty, the help text is used.
    /// </summary>
    public string Explanation { get; init; } = "";

    /// <summary>The explanation on a connected controller; the plain one is taken when it is empty.</summary>
    public string PadExplanation { get; init; } = "";

    /// <summary>A setting that steps through a fixed list of words.</summary>
    public SettingToggle(string label, IReadOnlyList<string> words, Func<int> get, Action<int> set,
        IReadOnlyList<string>? help = null)
    {
        // The label is shown as is and Row puts ": " after it, which is why Row subtracts
        // Label.Length + 2 from RowWidth.
        Label = label;
        // ToArray makes a new array, so later changes to the list passed in do not reach this row.
        _words = words.ToArray();
        // Both delegates are kept as they are and only run when the row is read or stepped.
        _get = get;
        // Stepping hands this delegate an index already wrapped into 0 to _words.Length - 1.
        _set = set;
        // A missing help list becomes empty, so ExplanationFor can fall back to an empty string
        // without a null check.
        Help = help ?? Array.Empty<string>();
    }

    /// <summary>The long form of the option on the shown device; the fallbacks as the fields say.</summary>
    public string ExplanationFor(InputDevice device) =>
        device == InputDevice.Gamepad && PadExplanation.Length > 0 ? PadExplanation :
        Explanation.Length > 0 ? Explanation :
        string.Join(" ", Help);

    /// <summary>
    /// A row that opens a page of its own. The value shown is given the width left on the row.
    /// </summary>
    public SettingToggle(string label, Func<int, string> shown,
        Func<GoldBox.Core.Explore.TextFont, IScreenHost, IScreen> opens, IReadOnlyList<string>? help = null)
        : this(label, [""], () => 0, _ => { }, help)
    {
        // The chained call gives this row one empty word, a getter of 0 and a setter that does
        // nothing. Index is therefore always 0 and Value always false, and Flip or Step change
        // nothing.
        _shown = shown;
        // A screen checks Opens to tell an opening row from a stepping one and calls it with its
        // font and host to get the page.
        Opens = opens;
    }

    /// <summary>Open the option's own page, if any.</summary>
    public Func<GoldBox.Core.Explore.TextFont, IScreenHost, IScreen>? Opens { get; }

    /// <summary>The plain text label the setting is shown under.</summary>
    public string Label { get; }

    /// <summary>
    /// The word set to, as an index into the word list (the order the list's steps follow and the
    /// words appear in).
    /// </summary>
    public int Index => Math.Clamp(_get(), 0, _words.Length - 1);

    /// <summary>The flag's value for the switches that read an on/off setting.</summary>
    public bool Value => Index != 0;

    /// <summary>The short explanation's wrapped lines.</summary>
    public IReadOnlyList<string> Help { get; }

    /// <summary>The setting's row text: its label, then the value its word set shows.</summary>
    public string Row
    {
        // Built on each read, so it follows the settings and the current shown text.
        get
        {
            // Only opening rows have _shown, and their single empty word is never printed.
            if (_shown != null)
            {
                // The shown text gets the room left after the label and ": ", but never less than
                // 4. For example "EXPORT FOLDER" has 13 characters, so 35 - 13 - 2 = 20; a
                // 33-character label would give 0, raised to 4.
                return Label + ": " + _shown(Math.Max(4, RowWidth - Label.Length - 2));
            }
            // Index is clamped, so a getter that returns -1 or a number past the end still shows
            // the first or last word.
            return Label + ": " + _words[Index];
        }
    }

    /// <summary>Move one step forward through the word set.</summary>
    public void Flip() => Step(true);

    /// <summary>
    /// Move one step through the word set, forward or back. It wraps at both ends.
    /// </summary>
    public void Step(bool forward)
    {
        // Going back adds Length - 1 instead of subtracting 1, so the sum never goes negative
        // before the modulo. With three words, back from 0 gives (0 + 2) % 3 = 2 and forward from
        // 2 gives 3 % 3 = 0.
        _set((Index + (forward ? 1 : _words.Length - 1)) % _words.Length);
    }

    /// <summary>What to do when the party is destroyed.</summary>
    public static SettingToggle AfterDefeat(ClientSettings settings, Action? saved = null) =>
        new("AFTER DEFEAT", "QUIT", "PARTY MENU",
            () => settings.AfterDefeatMenu,
            v => { settings.AfterDefeatMenu = v; (saved ?? settings.Save)(); })
        {
            // Built with the two-word constructor: QUIT is index 0 and means AfterDefeatMenu
            // false, PARTY MENU is index 1.
            Explanation = "WHAT HAPPENS WHEN THE WHOLE PARTY IS DESTROYED. QUIT: THE GAME ENDS, AS THE ORIGINAL GAME QUITS TO DOS. PARTY MENU: THE PARTY MENU OPENS AGAIN WITH AN EMPTY PARTY, AS AT START-UP, TO LOAD A SAVE OR GATHER A NEW PARTY. QUIT IS THE ORIGINAL GAME.",
        };

    /// <summary>The animation-speed option, one word per speed.</summary>
    public static SettingToggle Animation(
        ClientSettings settings, Action<AnimationSpeed>? apply = null, Action? saved = null)
    {
        // One word per enum value, in the order Enum.GetValues returns them, which is ascending by
        // value.
        return new SettingToggle("ANIMATION",
                Enum.GetValues<AnimationSpeed>().Select(AnimationTiming.Label).ToArray(),
                () => (int)settings.AnimationSpeedChoice,
                i =>
                {
                    // The index is cast straight to the enum, and the getter casts the enum back
                    // to an int, so this only lines up if the values run 0, 1, 2 and so on in word
                    // order.
                    settings.AnimationSpeedChoice = (AnimationSpeed)i;
                    // Apply gets the value just stored in the settings, before the save runs.
                    apply?.Invoke(settings.AnimationSpeedChoice);
                    (saved ?? settings.Save)();
                },
                [
                    "FASTEST: INSTANT PLUS GAME SPEED 0",
                    "(CAMP ALTER>SPEED, FIGHT DONE>SPEED)",
                ])
        {
            // No pad text, so the gamepad is shown this same explanation.
            Explanation = "SPEED OF THE FIXED ANIMATIONS THE GAME SPEED DOES NOT COVER: MISSILE AND SPELL FLIGHTS, HIT PICTURES, ATTACK POSES, COMPUTER-RUN STEPS, PICTURE LOOPS. SLOWEST X3, SLOWER X2, FASTER 1/2, FASTEST 1/4, INSTANT SKIPS THEM (LOOPS AS FASTEST). ORIGINAL IS THE ORIGINAL GAME. GAME SPEED: CAMP ALTER > SPEED.",
        };
    }

    /// <summary>The Amiga ALT-M/ALT-Q toggle; the caller supplies the apply and save behaviour.</summary>
    public static SettingToggle AmigaAltKeys(
        ClientSettings settings, Action<bool>? apply = null, Action? saved = null)
    {
        // OFF is index 0 and AmigaAltKeys false; the apply action runs with the stored flag before
        // the save.
        return new SettingToggle("AMIGA ALT-M/Q", ["OFF", "ON"], () => settings.AmigaAltKeys ? 1 : 0,
            i => { settings.AmigaAltKeys = i != 0; apply?.Invoke(settings.AmigaAltKeys); (saved ?? settings.Save)(); },
            [
                "AMIGA ART: FIGHTS TAKE ALT-M / ALT-Q",
                "TOO (OFF: ; F8 AND F6 ONLY)",
            ])
        {
            // Here the pad text is set, so a controller gets the second explanation.
            Explanation = "AMIGA ART ONLY. IN A FIGHT THE AMIGA GAME TAKES ; OR F8 FOR ALT-M (QUICK FIGHTERS USE MAGIC) AND F6 FOR ALT-Q (ALL QUICK). OFF: ONLY THOSE KEYS, AS THE AMIGA GAME. ON: THE DOS KEYS ALT-M AND ALT-Q WORK TOO. ALT-X STAYS DOS ONLY.",
            PadExplanation = "AMIGA ART ONLY. ON ADDS THE DOS KEYS ALT-M (QUICK FIGHTERS USE MAGIC) AND ALT-Q (ALL QUICK) TO THE AMIGA GAME'S ; F8 AND F6 IN A FIGHT. OFF IS THE AMIGA GAME. IT CHANGES ONLY THE KEYBOARD: THE PAD'S LT AND RT DO NOT DEPEND ON IT.",
        };
    }

    /// <summary>The Amiga grid-placement toggle; the caller supplies the apply and save behaviour.</summary>
    public static SettingToggle AmigaGridOffText(
        ClientSettings settings, Action<bool>? apply = null, Action? saved = null)
    {
        // The words are not OFF and ON: OVER TEXT is index 0 and the flag false, OFF TEXT index 1
        // and the flag true, so Value reads true for OFF TEXT.
        return new SettingToggle("AMIGA INPUT GRID", ["OVER TEXT", "OFF TEXT"], () => settings.AmigaGridOffText ? 1 : 0,
            i => { settings.AmigaGridOffText = i != 0; apply?.Invoke(settings.AmigaGridOffText); (saved ?? settings.Save)(); },
            [
                "AMIGA ART: THE LETTER GRID OF A TEXT",
                "INPUT LEAVES THE SCRIPT'S TEXT SHOWN",
            ])
        {
            // One text for both devices.
            Explanation = "AMIGA ART ONLY. WHEN THE GAME ASKS YOU TO TYPE A WORD OR NUMBER, THE PAD AND MOUSE GET A LETTER GRID. OVER TEXT: THE GRID COVERS THE TEXT WINDOW, AS UNDER DOS. OFF TEXT: IT IS DRAWN OVER THE VIEW AND PARTY LIST, SO THE QUESTION STAYS READABLE. OVER TEXT IS THE DEFAULT.",
        };
    }

    /// <summary>What happens to the roster entries when a game save or load takes the party off it.</summary>
    public static SettingToggle RosterDeletes(ClientSettings settings, Action? saved = null) =>
        new("ROSTER ON SAVE", ["KEEP", "DELETE"],
            () => settings.RosterDeletes ? 1 : 0,
            i => { settings.RosterDeletes = i != 0; (saved ?? settings.Save)(); },
            [
                "DELETE: SAVE/LOAD TAKES THE PARTY OFF",
                "THE ROSTER, AS THE ORIGINAL (NO COPY)",
            ])
        {
            // KEEP is index 0 and RosterDeletes false, DELETE is index 1.
            Explanation = "WHAT A GAME SAVE OR LOAD DOES TO THE ROSTER OF STORED CHARACTERS. KEEP: EVERY CHARACTER STAYS, SO A MEMBER OF A SAVED GAME CAN BE ADDED AGAIN (A COPY). DELETE: SAVE AND LOAD ERASE THE MEMBERS' ROSTER FILES, AS THE ORIGINAL GAME DOES. KEEP IS THE DEFAULT.",
        };

    /// <summary>The debug options: the debug tools switch, which also fires its apply.</summary>
    public static IReadOnlyList<SettingToggle> DebugGroup(
        ClientSettings settings, Action<bool>? apply = null, Action? saved = null) =>
    [
        new SettingToggle("DEBUG TOOLS", ["OFF", "ON"],
                () => settings.DebugTools ? 1 : 0,
                i => { settings.DebugTools = i != 0; apply?.Invoke(settings.DebugTools); (saved ?? settings.Save)(); },
            [
                "CTRL-D, GUIDE, MIDDLE CLICK: MONITOR",
                "AUTOMAP: TELEPORT, SET EVENT, EVENTS",
            ])
        {
            // The only toggle of the group; the apply action gets the new DebugTools value, then
            // the save runs.
            Explanation = "TESTING TOOLS. CTRL+D OR A MIDDLE CLICK: A LIVE SCRIPT (ECL) MONITOR. IN A FIGHT, CTRL+W PUTS EVERY ENEMY AT 1 HP. ON THE AUTOMAP: TELEPORT (T, FACING F), SET EVENT (E) AND AN EVENTS OVERLAY. OFF: NO DEBUG KEY IS READ, AS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            PadExplanation = "TESTING TOOLS. GUIDE OR A MIDDLE CLICK: A LIVE SCRIPT (ECL) MONITOR. IN A FIGHT, Y PUTS EVERY ENEMY AT 1 HP (WITH COMBAT INFO ON: THE MONITOR'S 1 HP). ON THE AUTOMAP: TELEPORT (Y, FACING RSTICK RIGHT), SET EVENT (R3), EVENTS OVERLAY. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
        },
    ];

    /// <summary>The difficulty row, off or one of the five difficulty levels, saving at once.</summary>
    public static SettingToggle Difficulty(ClientSettings settings, Action? saved = null)
    {
        // Index 0 stands for a null choice and index i for level i - 1. For example index 3
        // becomes (DifficultyLevel)2, shown as VETERAN; a stored level of 4 reads back as 5,
        // CHAMPION. DifficultyWords must follow the enum's order after its first word.
        return new SettingToggle("DIFFICULTY", DifficultyWords,
                () => settings.DifficultyChoice is { } level ? (int)level + 1 : 0,
                i => { settings.DifficultyChoice = i == 0 ? null : (DifficultyLevel)(i - 1); (saved ?? settings.Save)(); },
                [
                    "SILVER BLADES' LEVELS: ENEMY HP X1/2,",
                    "X3/4, X1, X5/4 OR X3/2 AS THEY LOAD",
                ])
        {
            // Stepping forward from CHAMPION wraps to index 0 and clears the level to null.
            Explanation = "SECRET OF THE SILVER BLADES' LEVELS: EACH HOSTILE MONSTER'S HP IS SCALED AS IT LOADS. NOVICE X1/2, SQUIRE X3/4, VETERAN X1, ADEPT X5/4, CHAMPION X3/2. XP, DAMAGE AND TREASURE STAY. THE LEVEL GOES WITH THE SAVE; CAMP ALTER GETS LEVEL TO CHANGE IT. ORIGINAL IS THE ORIGINAL GAME (NO LEVEL).",
        };
    }

    /// <summary>The scaling option, one word per scaling mode.</summary>
    public static SettingToggle Scaling(ClientSettings settings, Action<FrameScaling>? apply = null, Action? saved = null)
    {
        // As with ANIMATION, the words come from the enum in value order and the index is cast
        // straight to FrameScaling, so both must line up.
        return new SettingToggle("SCALING",
                Enum.GetValues<FrameScaling>().Select(FrameScalers.Label).ToArray(),
                () => (int)settings.ScalingChoice,
                i => { settings.ScalingChoice = (FrameScaling)i; apply?.Invoke(settings.ScalingChoice); (saved ?? settings.Save)(); },
                [
                    "FILL FITS THE WINDOW, SMOOTH FILTERS;",
                    "SCALE2X/3X: PIXEL-ART SCALER + FILTER",
                ])
        {
            // One text for keyboard and pad.
            Explanation = "HOW THE 320X200 PICTURE FILLS THE WINDOW. ORIGINAL: THE LARGEST WHOLE MULTIPLE, SHARP PIXELS, BLACK BARS. FILL: AS LARGE AS FITS, SHARP BUT UNEVEN PIXELS. SMOOTH: FILL, FILTERED. SCALE2X, SCALE3X: A PIXEL-ART SCALER, THEN SMOOTH. ORIGINAL IS THE GAME'S LOOK. OURS: NO GOLD BOX GAME HAS IT.",
        };
    }

    /// <summary>The shrink-to-fit switch, saving at once.</summary>
    public static SettingToggle ShrinkToFit(ClientSettings settings, Action<bool>? apply = null, Action? saved = null)
    {
        // OFF is index 0 and ShrinkToFit false; the apply action runs before the save.
        return new SettingToggle("SHRINK TO FIT", ["OFF", "ON"],
                () => settings.ShrinkToFit ? 1 : 0,
                i => { settings.ShrinkToFit = i != 0; apply?.Invoke(settings.ShrinkToFit); (saved ?? settings.Save)(); },
                [
                    "ON: FRAME AND SIDE PANELS SHRINK",
                    "TOGETHER UNTIL EVERY PANEL FITS",
                ])
        {
            // Single explanation, shown on every device.
            Explanation = "WHEN THE SIDE PANELS (PARTY HUD, AUTOMAP PANEL) DO NOT FIT BESIDE THE GAME AT ITS SCALE. OFF: A PANEL WITH NO ROOM IS LEFT OUT, SO THE GAME NEVER GETS SMALLER. ON: GAME AND PANELS SHRINK TOGETHER UNTIL EVERY PANEL FITS. OFF IS THE DEFAULT. OURS: NO GOLD BOX GAME HAS PANELS.",
        };
    }

    /// <summary>The readable-font switch, saving at once.</summary>
    public static SettingToggle Font(ClientSettings settings, Action<bool>? apply = null, Action? saved = null)
    {
        // ORIGINAL is index 0 and ReadableFont false, READABLE index 1.
        return new SettingToggle("FONT", ["ORIGINAL", "READABLE"],
                () => settings.ReadableFont ? 1 : 0,
                i => { settings.ReadableFont = i != 0; apply?.Invoke(settings.ReadableFont); (saved ?? settings.Save)(); },
                [
                    "READABLE: A CLEARER FONT IN THE SAME",
                    "8X8 CELLS (RUNES KEEP THE GAME'S)",
                ])
        {
            // One explanation for both devices.
            Explanation = "ORIGINAL: THE GAME'S OWN FONT. READABLE: A CLEARER FONT DRAWN FOR THIS PROJECT, IN THE SAME 8X8 CELLS, SO NOTHING MOVES. IT REPLACES LETTERS, DIGITS AND PUNCTUATION ONLY; RUNES, BOX LINES AND OTHER GRAPHIC SIGNS KEEP THE GAME'S. ORIGINAL IS THE ORIGINAL GAME. OURS.",
        };
    }

    /// <summary>The adventurer's journal switch, saving at once.</summary>
    public static SettingToggle Journal(ClientSettings settings, Action<bool>? apply = null, Action? saved = null)
    {
        // OFF is index 0; the apply action runs with the new Journal flag, then the save.
        return new SettingToggle("JOURNAL", ["OFF", "ON"],
                () => settings.Journal ? 1 : 0,
                i => { settings.Journal = i != 0; apply?.Invoke(settings.Journal); (saved ?? settings.Save)(); },
                [
                    "ON: LISTS THE ENTRIES THE TEXTS NAME,",
                    "WHERE AND WHEN; KEY ON CONTROLS PAGE",
                ])
        {
            // The pad text differs only in the key it names for opening the list.
            Explanation = "THE TEXTS SEND YOU TO NUMBERED ENTRIES OF THE PRINTED ADVENTURER'S JOURNAL. ON: EACH ENTRY, TAVERN TALE AND PROCLAMATION A TEXT NAMES IS LISTED WITH WHERE AND WHEN SEEN; F2 ON THE COMMAND LINE OPENS THE LIST. NUMBERS ONLY. OFF IS THE ORIGINAL GAME. OURS: NO GOLD BOX GAME HAS IT.",
            PadExplanation =
                "THE TEXTS SEND YOU TO NUMBERED ENTRIES OF THE PRINTED ADVENTURER'S JOURNAL. ON: EACH ENTRY, TAVERN TALE AND PROCLAMATION A TEXT NAMES IS LISTED WITH WHERE AND WHEN SEEN; RSTICK DOWN (OR HOLD BACK: QUICK MENU) OPENS THE LIST. NUMBERS ONLY. OFF IS THE ORIGINAL GAME. OURS.",
        };
    }

    /// <summary>The combat-info switch, saving at once.</summary>
    public static SettingToggle CombatInfo(ClientSettings settings, Action? saved = null)
    {
        // No apply parameter, so a change only reaches the settings and the save.
        return new SettingToggle("COMBAT INFO", ["OFF", "ON"],
                () => settings.CombatInfo ? 1 : 0,
                i => { settings.CombatInfo = i != 0; (saved ?? settings.Save)(); },
                [
                    "FIGHT: TAB / PAD Y OR A CLICK ON THE",
                    "PANEL'S NAME SHOWS ANY CREATURE",
                ])
        {
            // Separate pad text, naming the pad button instead of the key.
            Explanation = "IN A FIGHT, TAB OR A CLICK ON THE STATUS PANEL'S NAME OPENS A PAGE ON ANY CREATURE: HP, AC, THAC0, DAMAGE, ABILITIES, SAVES, EFFECTS, AND A MAP OF THE WHOLE ARENA. READ ONLY; THE FIGHT WAITS. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            PadExplanation = "IN A FIGHT, Y OR A CLICK ON THE STATUS PANEL'S NAME OPENS A PAGE ON ANY CREATURE: HP, AC, THAC0, DAMAGE, ABILITIES, SAVES, EFFECTS, AND A MAP OF THE WHOLE ARENA. READ ONLY; THE FIGHT WAITS. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
        };
    }

    /// <summary>The party-hud switch, saving at once.</summary>
    public static SettingToggle PartyHud(ClientSettings settings, Action<bool>? apply = null, Action? saved = null)
    {
        // OFF is index 0; the apply action receives the stored PartyHud flag before the save.
        return new SettingToggle("PARTY HUD", ["OFF", "ON"],
                () => settings.PartyHud ? 1 : 0,
                i => { settings.PartyHud = i != 0; apply?.Invoke(settings.PartyHud); (saved ?? settings.Save)(); },
                [
                    "SIDE STRIP: HP, XP, EFFECTS, DRAIN",
                    "(NO ROOM: TAB / PAD GUIDE SHOWS IT)",
                ])
        {
            // The pad text names the pad button instead of TAB and the right click.
            Explanation = "A STRIP BESIDE THE GAME WHEN THE WINDOW HAS ROOM: EACH MEMBER'S HP, DRAINED LEVELS, EFFECTS, XP TO THE NEXT LEVEL AND RACE LIMIT. OUTSIDE A FIGHT, TAB OR A RIGHT CLICK ON THE PARTY LIST SHOWS IT AS A PAGE. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            PadExplanation = "A STRIP BESIDE THE GAME WHEN THE WINDOW HAS ROOM: EACH MEMBER'S HP, DRAINED LEVELS, EFFECTS, XP TO THE NEXT LEVEL AND RACE LIMIT. OUTSIDE A FIGHT, GUIDE (OR HOLD BACK: QUICK MENU) SHOWS IT AS A PAGE. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
        };
    }

    /// <summary>The shared shape of the OFF/ON switches below, saving through the given action or the settings.</summary>
    private static SettingToggle OnOff(
        string label, Func<bool> get, Action<bool> set, ClientSettings settings, Action? saved, IReadOnlyList<string> help,
        string explanation = "", string padExplanation = "") =>
        new(label, ["OFF", "ON"], () => get() ? 1 : 0,
            i => { set(i != 0); (saved ?? settings.Save)(); }, help)
        {
            // Empty texts are passed through as empty, so ExplanationFor falls back as usual. This
            // overload saves through saved, or through settings.Save when saved is null.
            Explanation = explanation,
            PadExplanation = padExplanation,
        };

    /// <summary>The items page detail flag (the listed item's numbers).</summary>
    public static SettingToggle ItemDetails(ClientSettings s, Action? saved = null) =>
        OnOff("ITEM DETAILS", () => s.ItemDetails, v => s.ItemDetails = v, s, saved,
            [
                "ITEMS PAGE: L, PAD X OR CLICK DETAILS",
                "SHOWS THE ITEM'S NUMBERS (OURS)",
            ],
            "THE ITEMS PAGE GETS A DETAILS MARK: L OR A CLICK ON IT SHOWS EVERY NUMBER OF THE CHOSEN ITEM (PLUS, WEIGHT, VALUE, DAMAGE, RANGE, WHICH CLASSES MAY USE IT), EVEN IF NOT IDENTIFIED. READ ONLY. OFF IS THE ORIGINAL GAME. OURS: NO GOLD BOX GAME HAS IT.",
            "THE ITEMS PAGE GETS A DETAILS MARK: X OR A CLICK ON IT SHOWS EVERY NUMBER OF THE CHOSEN ITEM (PLUS, WEIGHT, VALUE, DAMAGE, RANGE, WHICH CLASSES MAY USE IT), EVEN IF NOT IDENTIFIED. READ ONLY. OFF IS THE ORIGINAL GAME. OURS: NO GOLD BOX GAME HAS IT.");

    /// <summary>The items page sort flag.</summary>
    public static SettingToggle SortItems(ClientSettings s, Action? saved = null) =>
        OnOff("SORT ITEMS", () => s.SortItems, v => s.SortItems = v, s, saved,
            [
                "ITEMS PAGE: READIED FIRST, BY KIND,",
                "PLUS (OURS: NO GOLD BOX GAME SORTS)",
            ],
            "EACH TIME THE ITEMS PAGE IS SHOWN, THE MEMBER'S ITEMS ARE SORTED: READIED FIRST, THEN BY KIND (WEAPONS, ARMOR ... SCROLLS), BY TYPE, HIGHER PLUS FIRST. OFF: THE PACK'S OWN ORDER, AS THE ORIGINAL GAME. OURS: NO GOLD BOX GAME AND NOT THE GOLD BOX COMPANION SORTS.",
            "");

    /// <summary>The item autoidentify flag.</summary>
    public static SettingToggle AutoIdentify(ClientSettings s, Action? saved = null) =>
        OnOff("AUTO-IDENTIFY", () => s.AutoIdentify, v => s.AutoIdentify = v, s, saved,
            ["CHEAT (GBC): ITEMS IN THE PACKS ARE", "IDENTIFIED WHEN A PACK CHANGES"],
            "A CHEAT. WHEN A MEMBER'S ITEM COUNT CHANGES, EVERY ITEM IN THAT MEMBER'S PACK IS IDENTIFIED, AS THE SHOP'S ID WOULD. LOOT NOT YET TAKEN STILL NEEDS DETECT MAGIC. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            "");

    /// <summary>The automatic ammunition count, stepping through <see cref="AmmoAmounts"/>.</summary>
    public static SettingToggle AutoAmmo(ClientSettings s, Action? saved = null) =>
        new("AUTO-AMMO", [..AmmoAmounts.Select(a => a == 0 ? "OFF" : a.ToString(CultureInfo.InvariantCulture))],
            () => Math.Max(0, Array.IndexOf(AmmoAmounts, s.AutoAmmoAmount)),
            i => { s.AutoAmmoAmount = AmmoAmounts[i]; (saved ?? s.Save)(); },
            [
                "CHEAT (GBC): ARROWS, BOLTS AND DARTS",
                "KEPT AT THIS COUNT OUTSIDE FIGHTS",
            ])
        {
            // The getter finds the stored count in AmmoAmounts. A count not in the list gives -1,
            // raised to 0, so it shows OFF; for example a stored 30 shows OFF, and one step
            // forward writes 20.
            Explanation = "A CHEAT. OUTSIDE FIGHTS, EACH STACK OF ARROWS, BOLTS OR DARTS IS RAISED TO THIS COUNT (20, 50 OR 99), NEVER LOWERED; ONLY AMMUNITION WITH NO PLUS, UNLESS THE SETTINGS FILE ALLOWS MORE. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC). GBC'S DEFAULT IS 50.",
        };

    /// <summary>The quick-off-after-fights flag.</summary>
    public static SettingToggle QuickOff(ClientSettings s, Action? saved = null) =>
        OnOff("QUICK OFF AFTER FIGHTS", () => s.QuickOffAfterFight, v => s.QuickOffAfterFight = v, s, saved,
            [
                "GBC: EVERY FIGHT ENDS WITH THE PARTY",
                "OFF QUICK (BACK UNDER YOUR CONTROL)",
            ],
            "WHEN A FIGHT ENDS, QUICK (THE COMPUTER FIGHTS FOR THE MEMBER) IS TURNED OFF FOR THE PARTY'S OWN MEMBERS, SO EACH FIGHT STARTS UNDER YOUR CONTROL. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            "");

    /// <summary>The seven cheat tools of the party tools page.</summary>
    public static SettingToggle[] PartyTools(ClientSettings s, Action? saved = null) =>
    [
        OnOff("LEVEL UP ANYWHERE", () => s.ToolLevelUp, v => s.ToolLevelUp = v, s, saved,
            [
                "CHEAT (GBC): PARTY TOOLS TRAINS WITH",
                "NO HALL AND NO GOLD (F1, PARTY TOOLS)",
            ],
            "A CHEAT. ADDS LEVEL UP TO THE PARTY TOOLS PAGE (F1 WHILE EXPLORING, NOT IN A FIGHT): AN OKAY MEMBER WITH THE XP TRAINS AT ONCE, NO HALL, NO GOLD, SEVERAL LEVELS IF EARNED, BY THE GAME'S OWN RULES. RACE LIMITS STAY. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            "A CHEAT. ADDS LEVEL UP TO THE PARTY TOOLS PAGE (BACK WHILE EXPLORING, NOT IN A FIGHT): AN OKAY MEMBER WITH THE XP TRAINS AT ONCE, NO HALL, NO GOLD, SEVERAL LEVELS IF EARNED, BY THE GAME'S OWN RULES. RACE LIMITS STAY. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC)."),
        OnOff("FIX STATS", () => s.ToolFixStats, v => s.ToolFixStats = v, s, saved,
            [
                "CHEAT (GBC): THAC0, SAVES AND SLOTS",
                "FROM THE LEVELS (F1, PARTY TOOLS)",
            ],
            "A CHEAT. ADDS FIX STATS TO THE PARTY TOOLS PAGE (F1 WHILE EXPLORING, NOT IN A FIGHT): THAC0, SAVING THROWS, SPELL SLOTS AND THIEF SKILLS OF THE WHOLE PARTY ARE SET AGAIN FROM THEIR LEVELS, BY THE GAME'S OWN ROUTINE. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            "A CHEAT. ADDS FIX STATS TO THE PARTY TOOLS PAGE (BACK WHILE EXPLORING, NOT IN A FIGHT): THAC0, SAVING THROWS, SPELL SLOTS AND THIEF SKILLS OF THE WHOLE PARTY ARE SET AGAIN FROM THEIR LEVELS, BY THE GAME'S OWN ROUTINE. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC)."),
        OnOff("ENCAMP-FIX", () => s.ToolEncampFix, v => s.ToolEncampFix = v, s, saved,
            [
                "CHEAT (GBC): HEAL THE PARTY AT ONCE,",
                "NO TIME PASSES (F1, PARTY TOOLS)",
            ],
            "A CHEAT. ADDS ENCAMP-FIX TO THE PARTY TOOLS PAGE (F1 WHILE EXPLORING, NOT IN A FIGHT): THE WHOLE PARTY IS HEALED AT ONCE, AS BY RESTING, BUT NO TIME PASSES. THE DEAD, PETRIFIED AND THOSE WITH MUMMY ROT ARE NOT HEALED. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            "A CHEAT. ADDS ENCAMP-FIX TO THE PARTY TOOLS PAGE (BACK WHILE EXPLORING, NOT IN A FIGHT): THE WHOLE PARTY IS HEALED AT ONCE, AS BY RESTING, BUT NO TIME PASSES. THE DEAD, PETRIFIED AND THOSE WITH MUMMY ROT ARE NOT HEALED. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC)."),
        OnOff("FIX DRAIN", () => s.ToolFixDrain, v => s.ToolFixDrain = v, s, saved,
            [
                "CHEAT (GBC): ENCAMP-FIX ALSO RESTORES",
                "DRAINED LEVELS (AS RESTORATION)",
            ],
            "A CHEAT FOR ENCAMP-FIX ON THE PARTY TOOLS PAGE (F1 WHILE EXPLORING, NOT IN A FIGHT): BEFORE HEALING, EACH DRAINED LEVEL IS GIVEN BACK AS THE RESTORATION SPELL DOES. NEEDS ENCAMP-FIX ON. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            "A CHEAT FOR ENCAMP-FIX ON THE PARTY TOOLS PAGE (BACK WHILE EXPLORING, NOT IN A FIGHT): BEFORE HEALING, EACH DRAINED LEVEL IS GIVEN BACK AS THE RESTORATION SPELL DOES. NEEDS ENCAMP-FIX ON. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC)."),
        OnOff("RACE HACK", () => s.ToolRaceHack, v => s.ToolRaceHack = v, s, saved,
            [
                "CHEAT (GBC): DEMI-HUMANS BECOME HUMAN",
                "(NO LIMIT); RESTORE RACES UNDOES IT",
            ],
            "A CHEAT. ADDS RACE HACK TO THE PARTY TOOLS PAGE (F1 WHILE EXPLORING, NOT IN A FIGHT): EVERY DEMI-HUMAN BECOMES HUMAN, SO NO RACE LIMIT STOPS TRAINING. RESTORE RACES PUTS THE RACES BACK, ALSO AFTER A SAVE AND LOAD. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            "A CHEAT. ADDS RACE HACK TO THE PARTY TOOLS PAGE (BACK WHILE EXPLORING, NOT IN A FIGHT): EVERY DEMI-HUMAN BECOMES HUMAN, SO NO RACE LIMIT STOPS TRAINING. RESTORE RACES PUTS THE RACES BACK, ALSO AFTER A SAVE AND LOAD. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC)."),
        OnOff("CLASS CONVERSIONS", () => s.ToolClassConversion, v => s.ToolClassConversion = v, s, saved,
            [
                "CHEAT (GBC): FIGHTER 1 TO PALADIN OR",
                "RANGER (SWEEPS), THIEF 1 TO MONK",
            ],
            "A CHEAT. ADDS CLASS CONVERSION TO THE PARTY TOOLS PAGE (F1 WHILE EXPLORING, NOT IN A FIGHT): A SINGLE-CLASS LEVEL 1 FIGHTER BECOMES A PALADIN OR RANGER (SWEEPING AS FIGHTERS), SUCH A THIEF A MONK, IF ABILITIES AND ALIGNMENT ALLOW. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            "A CHEAT. ADDS CLASS CONVERSION TO THE PARTY TOOLS PAGE (BACK WHILE EXPLORING, NOT IN A FIGHT): A SINGLE-CLASS LEVEL 1 FIGHTER BECOMES A PALADIN OR RANGER (SWEEPING AS FIGHTERS), SUCH A THIEF A MONK, IF ABILITIES AND ALIGNMENT ALLOW. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC)."),
        OnOff("INVENTORY COPY", () => s.ToolInventoryCopy, v => s.ToolInventoryCopy = v, s, saved,
            [
                "CHEAT (GBC): COPY ONE MEMBER'S ITEMS",
                "TO ANOTHER, UNREADIED",
            ],
            "A CHEAT. ADDS INVENTORY COPY TO THE PARTY TOOLS PAGE (F1 WHILE EXPLORING, NOT IN A FIGHT): EVERY ITEM OF ONE MEMBER IS COPIED TO ANOTHER, UNREADIED, UNTIL THAT MEMBER CARRIES 16 ITEMS. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            "A CHEAT. ADDS INVENTORY COPY TO THE PARTY TOOLS PAGE (BACK WHILE EXPLORING, NOT IN A FIGHT): EVERY ITEM OF ONE MEMBER IS COPIED TO ANOTHER, UNREADIED, UNTIL THAT MEMBER CARRIES 16 ITEMS. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC)."),
    ];

    /// <summary>The save options, in their shown order.</summary>
    public static IReadOnlyList<SettingToggle> SaveOptions(ClientSettings settings, Action? saved = null) =>
    [
        SaveList(settings, saved),
        MoreSaveSlots(settings, saved),
        SaveBackups(settings, saved),
        Autosaves(settings, saved),
        SaveAnywhere(settings, saved),
    ];

    /// <summary>The save page's OFF/ON switches, the shape shared below.</summary>
    private static SettingToggle OnOff(string label, Func<bool> get, Action<bool> set, System.Action save,
        string[] help, string explanation = "", string padExplanation = "") =>
        new(label, ["OFF", "ON"], () => get() ? 1 : 0, i => { set(i != 0); save(); }, help)
        {
            // Chosen when the fourth argument is an Action, as in the save-page factories, which
            // pass saved ?? settings.Save. The other OnOff takes ClientSettings in that place.
            Explanation = explanation,
            PadExplanation = padExplanation,
        };

    /// <summary>The save page's LIST flag.</summary>
    public static SettingToggle SaveList(ClientSettings settings, Action? saved = null) =>
        OnOff("SAVE LIST", () => settings.SaveList, v => settings.SaveList = v, saved ?? settings.Save,
            ["LOAD AND SAVE LIST EACH SAVE WITH", "ITS AREA AND GAME TIME"],
            "WHERE THE GAME ASKS FOR A SAVE LETTER (CAMP, TRAINING HALL, PARTY MENU), A FULL PAGE LISTS EACH SAVE WITH ITS AREA AND GAME TIME INSTEAD. MORE SLOTS, BACKUPS AND AUTOSAVE USE THIS PAGE TOO. OFF: THE GAME'S LETTER MENU, AS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            "");

    /// <summary>The save page's SAVE SLOTS flag.</summary>
    public static SettingToggle MoreSaveSlots(ClientSettings settings, Action? saved = null) =>
        OnOff("MORE SLOTS", () => settings.MoreSaveSlots, v => settings.MoreSaveSlots = v, saved ?? settings.Save,
            ["SLOTS K-Z BESIDES A-J (EXPORT TO", "THE DOS GAME ASKS FOR A SLOT A-J)"],
            "SLOTS K TO Z AS WELL AS A TO J, ON THE SAVE LIST PAGE. THEY ARE THE CLIENT'S OWN SAVES: TO EXPORT ONE TO THE DOS GAME'S FILES, NAME A SLOT A TO J. OFF: SLOTS A TO J, AS THE ORIGINAL GAME. OURS: NO GOLD BOX GAME HAS IT.",
            "");

    /// <summary>The save page's BACKUPS flag.</summary>
    public static SettingToggle SaveBackups(ClientSettings settings, Action? saved = null) =>
        OnOff("BACKUPS", () => settings.SaveBackups, v => settings.SaveBackups = v, saved ?? settings.Save,
            ["A SAVE OVER A SLOT KEEPS THE OLD ONE", "WITH A NOTE; LOAD'S BACKUPS RESTORES"],
            "SAVING OVER A SLOT FIRST KEEPS THE OLD SAVE AS A NUMBERED BACKUP, WITH A NOTE YOU MAY ADD. LOAD'S BACKUPS LISTS A SLOT'S BACKUPS; RESTORE PUTS ONE BACK (THE SAVE IT REPLACES BECOMES A BACKUP). NOTHING IS DELETED. OFF IS THE ORIGINAL GAME. FROM THE GOLD BOX COMPANION (GBC).",
            "");

    /// <summary>The save page's AUTOSAVE COUNT steps (AutosaveCounts).</summary>
    public static SettingToggle Autosaves(ClientSettings settings, Action? saved = null) =>
        new("AUTOSAVE", ["OFF", ..SaveBook.AutosaveCounts.Skip(1).Select(n => $"{n} FILES")],
            () => Math.Max(0, Array.IndexOf(SaveBook.AutosaveCounts, settings.Autosaves)),
            i => { settings.Autosaves = SaveBook.AutosaveCounts[i]; (saved ?? settings.Save)(); },
            [
                "SAVES ON AN AREA CHANGE AND BEFORE",
                "A FIGHT, OVER THE OLDEST FILE",
            ])
        {
            // The words line up by position with SaveBook.AutosaveCounts, its first entry shown as
            // OFF whatever its value. A stored count not in that list reads as index 0.
            Explanation = "SAVES BY ITSELF WHEN THE PARTY ENTERS ANOTHER AREA AND BEFORE A FIGHT (AS BEFORE THE COMMAND THAT LED TO IT), INTO 3, 5 OR 9 FILES IN TURN, OVER THE OLDEST. LOAD THEM FROM THE SAVE LIST'S AUTOSAVES. OFF IS THE ORIGINAL GAME. OURS: NO GOLD BOX GAME HAS IT.",
        };

    /// <summary>The save page's COMMAND SAVE flag.</summary>
    public static SettingToggle SaveAnywhere(ClientSettings settings, Action? saved = null) =>
        OnOff("SAVE ANYWHERE", () => settings.SaveAnywhere, v => settings.SaveAnywhere = v, saved ?? settings.Save,
            [
                "SAVE FROM THE COMMAND LINE OUTSIDE",
                "A FIGHT: F5, PAD R-STICK UP, SAVE",
            ],
            "SAVE ON THE COMMAND LINE, NOT ONLY IN CAMP OR THE TRAINING HALL: F5, THE SAVE WORD AFTER THE GAME'S COMMANDS, OR SAVE GAME ON THE CONTROLS SCREEN. NOT IN A FIGHT; NO TIME PASSES. OFF IS THE ORIGINAL GAME. OURS: NO GOLD BOX GAME HAS IT.",
            "SAVE ON THE COMMAND LINE, NOT ONLY IN CAMP OR THE TRAINING HALL: RSTICK UP, THE SAVE WORD AFTER THE GAME'S COMMANDS, OR SAVE GAME ON THE CONTROLS SCREEN. NOT IN A FIGHT; NO TIME PASSES. OFF IS THE ORIGINAL GAME. OURS: NO GOLD BOX GAME HAS IT.");

    /// <summary>The update check at start-up (ON, OFF).</summary>
    public static SettingToggle CheckUpdates(ClientSettings settings, Action? saved = null) =>
        new("CHECK UPDATES AT START", ["ON", "OFF"],
            () => settings.CheckUpdatesAtStart ? 0 : 1,
            i => { settings.CheckUpdatesAtStart = i == 0; (saved ?? settings.Save)(); },
            [
                "ASK GITHUB FOR A NEW RELEASE AT EACH",
                "START (RELEASE BUILDS ONLY)",
            ])
        {
            // The words run ON then OFF, so index 0 means CheckUpdatesAtStart true, and Value,
            // which is Index != 0, reads true when the check is off.
            Explanation = "ON: AT EACH START THE GAME ASKS GITHUB FOR THE LATEST RELEASE. IF A NEWER ONE HAS A DOWNLOAD FOR THIS SYSTEM, THE UPDATE SCREEN SHOWS ITS NOTES WITH UPDATE NOW AND LATER; NOTHING CHANGES UNLESS YOU PICK UPDATE NOW. OFF: NO CHECK. RELEASE BUILDS ONLY. OURS: NO GOLD BOX GAME HAS IT.",
        };

    /// <summary>
    /// The manual update check. Its row shows the running version, and confirming opens the update screen.
    /// </summary>
    public static SettingToggle UpdateNow(Func<GoldBox.Core.Explore.TextFont, IScreenHost, IScreen> open) =>
        new("UPDATE NOW", _ => "V" + Updates.AppVersion.Text.ToUpperInvariant(), open,
            ["CHECK FOR A NEW RELEASE NOW; NOTHING", "CHANGES UNLESS YOU PICK UPDATE NOW"])
        {
            Explanation = "SHOWS THE RUNNING VERSION. CONFIRM CHECKS FOR A NEW RELEASE AT ONCE AND OPENS THE UPDATE SCREEN, OR SAYS THE GAME IS UP TO DATE. UPDATE NOW THERE DOWNLOADS AND INSTALLS IT, THEN RESTARTS THE GAME: SAVE FIRST. IF ANYTHING FAILS, EVERY FILE IS PUT BACK. OURS: NO GOLD BOX GAME HAS IT.",
        };

    /// <summary>
    /// The pick for the Amiga art's folder; NONE goes back to the DOS art. A pick that differs from the
    /// running folder reads as applying at the next start.
    /// </summary>
    public static SettingToggle AmigaFolder(ClientSettings settings, string? running, Action? saved = null) =>
        new("AMIGA FOLDER",
            width =>
            {
                // A null or empty folder counts as no choice.
                var chosen = settings.AmigaDirectory is { Length: > 0 } b ? b : null;
                // Ordinal comparison, and two nulls count as equal. With nothing chosen and
                // nothing running there is no note; a chosen folder that differs from the running
                // one, or NONE while one runs, adds the note.
                var note = string.Equals(chosen, running, StringComparison.Ordinal) ? "" : " (NEXT START)";
                // The note's 12 characters come off the width first. "AMIGA FOLDER" leaves 35 - 12
                // - 2 = 21, so with the note the folder gets 9 characters, never fewer than 4.
                var shown = Math.Max(4, width - note.Length);
                // NONE is printed as it is; a folder is shortened by FolderBrowser.Shorten to the
                // room that is left.
                return (chosen == null ? "NONE" : FolderBrowser.Shorten(chosen, shown)) + note;
            },
            (font, host) =>
            {
                // The picker starts in the chosen folder if it still exists, otherwise in the
                // parent of the game folder, otherwise in the user profile. GetParent returns null
                // for a root, which also falls through to the profile.
                var start = settings.AmigaDirectory is { Length: > 0 } chosen && Directory.Exists(chosen)
                    ? chosen
                    : settings.GameDirectory is { Length: > 0 } game && Directory.GetParent(game) is { } parent
                        ? parent.FullName
                        : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // The picker may not write or make folders here, and LooksLikeAmiga is its refuse
                // check for a pick.
                return new FolderPickerScreen(font, host, start,
                    chosen =>
                    {
                        // A null pick clears the choice to NONE; any other pick is stored as a
                        // full path, so a relative answer is resolved against the current
                        // directory before saving.
                        settings.AmigaDirectory =
                            chosen is null ? null : Path.GetFullPath(chosen);
                        (saved ?? settings.Save)();
                    },
                    "AMIGA POOL OF RADIANCE FOLDER", "NONE (DOS ART ONLY)", "maps",
                    writable: false, newFolder: false, refuse: LooksLikeAmiga);
            },
            [
                "THE UNPACKED AMIGA DISKS, FOR THE",
                "AMIGA ART; IMPORTED ON THE NEXT START",
            ])
        {
            // No pad text, so both devices see this explanation.
            Explanation = "THE FOLDER WITH THE UNPACKED AMIGA POOL OF RADIANCE DISKS, FOR THE AMIGA ART. CONFIRM OPENS A FOLDER PICKER, WHICH REFUSES A FOLDER WITHOUT THE AMIGA PROGRAM AND PIC.DAX. NONE: DOS ART ONLY. THE ART IS IMPORTED ON THE NEXT START. THE SAME AS THE --AMIGA COMMAND-LINE OPTION.",
        };

    /// <summary>
    /// Why a folder picked for the Amiga art is refused (a message the picker screen shows), or null when
    /// the Amiga art is there.
    /// </summary>
    public static string? LooksLikeAmiga(string dir)
    {
        // A folder passes when PorAmigaArt.Locate returns without throwing.
        try
        {
            // Its result is not used; only whether it throws matters.
            PorAmigaArt.Locate(dir);
            // Null tells the picker to accept the folder.
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only IO, access and security exceptions become this message; any other exception
            // goes up to the caller.
            return "NO AMIGA PROGRAM AND PIC.DAX HERE";
        }
    }
}
