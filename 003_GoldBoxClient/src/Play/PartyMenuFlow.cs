using System.Text.Json;
using System.Text.Json.Serialization;
using GoldBox.Core.Ecl;
using GoldBox.Core.Game;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play;

/// <summary>The party-membership screen. It sets up the party and then answers: Start with the
/// game to run, Save writes a save slot, Quit exits the game.</summary>
public sealed partial class PartyMenuFlow(Func<PlayerRequest, object> ask, PartyMenuTexts texts, CreationTables tables,
    BaseItemTable items, PorRoster roster, uint seed)
{
    /// <summary>The menu answer that asks for the password.</summary>
    public const char PasswordAnswer = 'J';

    /// <summary>The menu's hotkeys, one per item.</summary>
    public const string MenuHotkeys = "CDMTVARLSBEJ";

    /// <summary>The first screen row of the Add list.</summary>
    public const int AddFirstRow = 2;

    /// <summary>The rows one page of the Add list pages by.</summary>
    public const int AddRows = 21;

    private readonly Func<PlayerRequest, object> _ask = ask;
    private readonly PartyMenuTexts _texts = texts;
    private readonly CreationTables _tables = tables;
    private readonly BaseItemTable _items = items;
    private readonly PorRoster _roster = roster;

    /// <summary>The party, current member highlighted.</summary>
    public EclParty Party { get; set; } = new();

    /// <summary>The arrowed choice kept across visits and lists.</summary>
    public MenuHighlight Highlight { get; init; } = new();

    /// <summary>The shared generator, seeded for a new game.</summary>
    public TurboPascalRandom Random { get; set; } = new(seed);

    /// <summary>Start answering: the game over this party and seed; null where nothing wires one.</summary>
    public System.Func<EclParty, uint, PorGame> NewGame { get; init; }

    /// <summary>The save slots present on disk.</summary>
    public System.Func<IReadOnlyList<char>> SaveSlots { get; init; }

    /// <summary>Load a save: read the slot, restore the party, and answer with a game to run.
    /// The callback receives the game as soon as it is read.</summary>
    public System.Func<char, uint, System.Action<PorGame>, PorGame> LoadGame { get; init; }

    /// <summary>The save screen's browser.</summary>
    public SaveBook Saves { get; init; }

    /// <summary>Quit answers: leave the game.</summary>
    public System.Action Quit { get; init; }

    /// <summary>The game a Start or a load answered with; the menu runs until it is set.</summary>
    public PorGame Started { get; private set; }

    /// <summary>Applies the level table to a character joining the party.</summary>
    private void LevelStatsOf(EclCharacter c) => LevelStats.Apply(c, _tables.Levels);

    /// <summary>Writes a save slot; answers an error message, or null on success.</summary>
    public System.Func<char, EclParty, PorGame, string> SaveGame { get; init; }

    /// <summary>The run's shared resources (texts, spells, item words).</summary>
    public ClientResources Resources { get; init; }

    /// <summary>The program partition's word, or null where none loads.</summary>
    public System.Func<string> ProgramWord { get; init; } = () => null;

    /// <summary>Plays a song by number; null where there is no music.</summary>
    public System.Action<int> PlaySong { get; init; }

    /// <summary>Shows a program halt where it fires.</summary>
    public System.Action<ProgramHaltException> Halt { get; init; }

    /// <summary>The Hall's state, kept across visits.</summary>
    public HallState Hall { get; } = new();

    /// <summary>Set by a correct password answer.</summary>
    public bool DebugFlag { get; private set; }

    /// <summary>Whether the party sits as last saved.</summary>
    internal bool Saved => _saved;

    /// <summary>The parent's memory while the menu runs; else the loaded game's memory.</summary>
    public EclMemory GameMemory { get; set; }

    /// <summary>The spell globals of the current memory, null where none loads.</summary>
    private SpellGlobals Globals => (GameMemory ?? _loaded?.Memory)?.SpellGlobals;

    /// <summary>Whether the character portrait is shown.</summary>
    public bool PortraitShown
    {
        get
        {
            EclMemory memory = GameMemory ?? _loaded?.Memory;
            // With no memory loaded the portrait is always shown; otherwise the camp setting must
            // allow it, and either disk 3 must be in or the Amiga view must be on.
            return memory == null || ((CampSettings.Portraits(memory) && (memory.Disk == 3 || AmigaView.On)));
        }
    }

    /// <summary>A load that failed: print this notice and stay on the menu.</summary>
    public void CouldNotLoad(char slot) => _notice = _texts.CouldNotLoad(slot);

    /// <summary>
    /// Answers the pending notice and clears it, so each notice is printed once.
    /// </summary>
    public string TakeNotice()
    {
        var n = _notice;
        _notice = null;
        return n;
    }

    public void Run()
    {
        // Cleared on every run, so a password answered on an earlier visit does not carry over.
        DebugFlag = false;
        while (Started == null)
        {
            // Recomputed on every pass because the current member, the debug flag and the Hall
            // mask can change after any answer. The previous array is passed back in.
            _enabled = PartyMenu.Enabled(Party.Current != null, DebugFlag || HallMask > 0, _enabled);
            List<(string Label, PartyMenuItem Item)> entries = [];
            // Only items 0 to 10 are listed. The twelfth hotkey, J, is the password answer handled
            // below.
            for (int item = 0; item < 11; item++)
            {
                if (_enabled[item])
                {
                    // The answer indexes this list, not the item numbers, so each entry carries
                    // its own item.
                    entries.Add((_texts.MenuItem(item), (PartyMenuItem)item));
                }
            }

            object answer = _ask(new PartyMenuRequest(entries)
            {
                Prompt = _texts.ChooseFunction,
                Notice = _notice
            });
            // A notice is shown with one request only.
            _notice = null;
            if (answer is char key && key == PasswordAnswer)
            {
                // Every answer except Save, Quit and member selection marks the party as changed
                // since the last save.
                _saved = false;
                HallTrainer tr = Trainer();
                if (tr != null && HallScreens.Password(tr))
                {
                    DebugFlag = true;
                }
            }
            else if (answer == OtherKey)
            {
                _saved = false;
            }
            else if (answer is int n)
            {
                if (n is -2 or -3)
                {
                    // Changing the selected member returns before the saved flag is touched.
                    PartyMenu.Select(Party, n == -3 ? 1 : -1);   // forward / backward
                    continue;
                }
                else if (n is >= 0 && n < entries.Count)
                {
                    // Save and Quit keep the flag, so Quit can still tell whether anything changed
                    // after the last save.
                    if (entries[n].Item != PartyMenuItem.SaveGame && entries[n].Item != PartyMenuItem.QuitGame)
                    {
                        _saved = false;
                    }

                    // Records the item number rather than the list index, so the arrow finds the
                    // same item when the enabled set changes.
                    Highlight.Chosen((int)entries[n].Item);
                    switch (entries[n].Item)
                    {
                        case PartyMenuItem.Create: Create(); break;
                        case PartyMenuItem.Drop: Drop(); break;
                        case PartyMenuItem.View: View(); break;
                        case PartyMenuItem.ModifySet:
                            Modify();
                            // A refused Modify leaves its reason in the notice. With a trainer
                            // available, it is shown as a Hall message in colour 14 instead of on
                            // the menu.
                            string mod = _notice;
                            if (mod != null)
                            {
                                HallTrainer tr = Trainer();
                                if (tr != null)
                                {
                                    // Cleared first so the same text is not printed again on the
                                    // menu.
                                    _notice = null;
                                    HallScreens.Message(tr, mod, 14);
                                }
                            }

                            break;
                        case PartyMenuItem.Train:
                        {
                            HallTrainer tr = Trainer();
                            if (tr != null)
                            {
                                HallScreens.Train(tr, DebugFlag);
                            }

                            break;
                        }
                        case PartyMenuItem.Add: Add(); break;
                        case PartyMenuItem.Remove: Remove(); break;
                        case PartyMenuItem.Load: Load(); break;
                        case PartyMenuItem.Start:
                            // Start does nothing while the party is empty.
                            if (Party.Members.Count <= 0)
                            {
                                break;
                            }

                            // a loaded game runs on; else a new one over this party
                            PorGame game = _loaded ?? NewGame?.Invoke(Party, Random.Seed);
                            if (game == null)
                            {
                                break;
                            }

                            // A loaded game carries on from the menu generator's current seed. A
                            // new game already got that seed through NewGame.
                            if (_loaded != null)
                            {
                                game.Rng.Seed = Random.Seed;
                            }

                            // Once Started is set, the loop ends after this pass.
                            Started = game;
                            game.RunNewGameEntry(Party);
                            break;
                        case PartyMenuItem.SaveGame:
                            if (Party.Members.Count > 0)
                            {
                                // The flag turns true only when a slot was actually written.
                                _saved = SaveMenu();
                            }
                            break;
                        case PartyMenuItem.QuitGame:
                            // Quit's question, then SAVE before the exit while there is a party
                            // to save and nothing saved yet.
                            if (!YesNo(AmigaView.HallQuit(_texts.QuitToDos)))
                            {
                                break;
                            }

                            // SaveMenu fails every time without SaveGame, and the null check keeps
                            // this loop from running forever. Otherwise, backing out of the slot
                            // choice or a failed write asks again.
                            while (!_saved && Party.Members.Count > 0 && SaveGame != null)
                            {
                                _saved = SaveMenu();
                            }

                            // Returns even though Started stays null. Quit is the only way out of
                            // the loop without a game.
                            Quit?.Invoke();
                            return;
                        default:
                            // Items with no case here only print a notice.
                            _notice = _texts.NotBuilt(entries[n].Label);
                            break;
                    }
                }
            }
        }
    }

    /// <summary>The game's flags word at 28072 of the current memory, 0 where none loads.</summary>
    private ushort HallMask => (GameMemory ?? _loaded?.Memory)?.Read(TrainingHall.HallMaskCell) ?? (ushort)0;

    /// <summary>The Hall's trainer over the run's resources; null where no resources are wired.</summary>
    private HallTrainer Trainer()
    {
        // Callers skip Hall screens when this answers null.
        if (Resources is not ClientResources r)
        {
            return null;
        }

        // Built on each call so HallMask and GameSpeed follow the current memory. Hall state is
        // shared and survives between calls. GameSpeed is 1 when no memory is loaded.
        return new()
        {
            Ask = _ask,
            State = Hall,
            Text = r.HallTexts,
            Resources = r,
            Party = Party,
            Tables = r.Training,
            HallMask = HallMask,
            GameSpeed = (GameMemory ?? _loaded?.Memory)?.GameSpeed ?? 1,
            Random = n => Random.Next(n),
            Halt = Halt,
            ProgramWord = ProgramWord,
            YesNo = q => YesNo(q, 13),
        };
    }

    private bool YesNo(string prompt, byte promptColour = 14)
    {
        Highlight.Index = 1;   // the highlight sits on No before every question
        object answer = _ask(new ChoiceRequest(null, _texts.YesNo, false, 1)
        {
            MenuPrompt = prompt,
            MenuPromptColour = AmigaView.YesNoPrompt(promptColour),
        });
        // Only answer 0 is Yes. A cancel or any other answer counts as No.
        return answer is int d && d == 0;
    }

    private string _notice;
    private bool _saved;
    private PorGame _loaded;

    /// <summary>An answer that leaves the party as it is.</summary>
    public static readonly object OtherKey = new();

    /// <summary>Which menu items are offered.</summary>
    private bool[] _enabled;

    /// <summary>Pick one of the rows, with an Exit action; null when exited.</summary>
    private int? Pick(IReadOnlyList<string> rows, string titleKey)
    {
        // Exit counts as one more row. The title shows only when ListEntered answers 0.
        int selected = Highlight.ListEntered(1, rows.Count + 1);
        // Only a row answer (action -1) is a pick. Exit and anything else answer null.
        return _ask(new PickRequest(rows, [_texts.Exit], 0)
        {
            Column = 3,
            Title = selected == 0 ? _texts.Text(titleKey) : null,
        }) is ListAnswer picked && picked.Action == -1 ? picked.Row : null;
    }

    /// <summary>Character creation: race, gender, class in the legal choices, alignment, stats,
    /// name, portrait and icon.</summary>
    public void Create()
    {
        // Creation rolls on the shared generator, so its sequence continues into play.
        var creation = new CharacterCreation(_tables, Random.Next);
        var races = new List<string>();
        races.AddRange(CharacterCreation.RaceCodes.Select(_texts.Race));
        int? f = Pick(races, "PickRace");
        if (f == null)
        {
            return;
        }

        creation.PickRace(CharacterCreation.RaceCodes[(int)f]);
        int? p = Pick(new[] { _texts.Gender(0), _texts.Gender(1) }, "PickGender");
        if (p == null)
        {
            return;
        }

        creation.PickGender((int)p);
        // The class list depends on the race and gender already picked. The picked index is mapped
        // back through this list.
        IReadOnlyList<int> opt = creation.ClassChoices();
        var cls = new List<string>();
        cls.AddRange(opt.Select(_texts.ClassName));
        int? q = Pick(cls, "PickClass");
        if (q == null)
        {
            return;
        }

        creation.PickClass(opt[(int)q]);
        IReadOnlyList<int> alignments = creation.AlignmentChoices();
        var align = new List<string>();
        align.AddRange(alignments.Select(_texts.Alignment));
        int? s = Pick(align, "PickAlignment");
        if (s == null)
        {
            return;
        }

        creation.PickAlignment(alignments[(int)s]);
        EclCharacter character = creation.Character;
        do
        {
            creation.Roll(_items);
            // Each roll starts with the highlight on No, so accepting a character takes a
            // deliberate move to Yes.
            Highlight.Index = 1;
        } while (_ask(new SheetRequest(character, _texts.YesNo)   // reroll until accepted
        {
            Prompt = _texts.KeepCharacter
        }) is not int yes || yes != 0);

        string name;
        do
        {
            // A cancel or non-text answer counts as empty, and the name is asked again.
            name = _ask(new TextRequest(_texts.CharacterName, false, AmigaView.NameLength(AmigaView.On))
            {
                KeepsCase = AmigaView.On,
            }) as string ?? "";
        } while (name.Length == 0);

        // Outside the Amiga view the name is stored through CreationName at once. In the Amiga
        // view it is typed as entered and only converted after the icon is done.
        creation.SetName(AmigaView.On ? name : AmigaView.CreationName(name, false));

        // Each page grows one row at a time with a delay between rows. DeveloperRow is cleared
        // after each page.
        if (AmigaView.CallPen("creationDeveloper") is int penDev)
        {
            foreach (List<string> page in AmigaView.DeveloperBlocks(name, AmigaView.On, AmigaView.Strings))
            {
                for (int row = 0; row < page.Count; row++)
                {
                    DeveloperRow = (page.GetRange(0, row + 1), penDev);
                    _ask(new DelayRequest(AmigaView.DeveloperHold));
                }

                DeveloperRow = null;
            }
        }

        PlaySong?.Invoke(3);
        Portrait(character);
        EditIcon(character);
        if (AmigaView.On)
        {
            character.Name = AmigaView.CreationName(name, true);
        }

        // The new character goes straight to the roster, not into the party.
        _roster.Save(character, Party);  // every created character is saved
    }

    /// <summary>Character portrait — Next head, Next body, Done.</summary>
    internal void Portrait(EclCharacter c)
    {
        while (true)
        {
            object answer = _ask(new SheetRequest(c, _texts.PortraitMenu)
            {
                IsPortraitMenu = true
            });
            // Non-number answers are ignored and the menu is asked again.
            if (answer is not int n)
            {
                continue;
            }

            switch (n)
            {
                case 0:   // Next head, 1..14
                    // The head wraps from 14 back to 1, e.g. 14 → 1 and 5 → 6.
                    c[CharacterCreation.PortraitHead] = (byte)(c[CharacterCreation.PortraitHead] < 14 ? c[CharacterCreation.PortraitHead] + 1 : 1);
                    break;
                case 1:   // Next body, 1..12
                    // The body wraps from 12 back to 1.
                    c[CharacterCreation.PortraitBody] = (byte)(c[CharacterCreation.PortraitBody] < 12 ? c[CharacterCreation.PortraitBody] + 1 : 1);
                    break;
                case 2:
                    return;
            }
        }
    }

    /// <summary>The icon editor: edits until a finishing key is confirmed with Yes.</summary>
    public void EditIcon(EclCharacter c)
    {
        IconEditor ed = new(c);
        // A snapshot of the record taken before editing, passed with each request to draw against.
        byte[] original = (byte[])c.Record.Clone();
        while (true)
        {
            (List<string> Lines, string Hotkeys) menu = _texts.IconMenu(ed.State, ed.HighNibble, ed.OffersSmall);
            List<string> lines = menu.Lines;
            string keys = menu.Hotkeys;
            if (_ask(new IconRequest(c, original, lines)
                {
                    Hotkeys = keys,
                    CancelAction = -1,
                }) is int a
                && ed.Key(a >= 0 && a < keys.Length ? keys[a] : '\0'))
            {
                Highlight.Index = 1;
                if (_ask(new IconRequest(c, original, _texts.YesNo) { Prompt = _texts.IconOk }) is int yes && yes == 0)
                {
                    PlaySong?.Invoke(3);
                    return;
                }

                // Answering No keeps the edits and takes a fresh snapshot, so editing resumes from
                // the current record.
                ed.Restart();
                original = (byte[])c.Record.Clone();
            }
        }
    }

    /// <summary>Modify the current character: pick a field by number, or press keys until done.</summary>
    public void Modify()
    {
        EclCharacter c = Party.Current;
        if (c == null)
        {
            return;
        }

        // A character that cannot be modified only sets the notice.
        if (!CharacterModify.CanModify(c))
        {
            _notice = _texts.CantModify(c.Name);
            return;
        }

        CharacterModify modify = new(_tables, _items, c);
        while (true)
        {
            object answer = _ask(new ModifyRequest(c, modify.Field, _texts.KeepExit)
            {
                Prompt = _texts.ModifyPrompt
            });
            // A field number steps Next until that field is current, then asks again.
            if (answer is int field && field >= 0 && field < 7)
            {
                while (modify.Field != field)
                {
                    modify.Press(ModifyKey.Next);
                }

                continue;
            }

            // Any answer that is not a ModifyKey is taken as Exit. Press answers true when editing
            // is over.
            if (modify.Press(answer is ModifyKey pressed ? pressed : ModifyKey.Exit))
            {
                break;
            }
        }
    }
}
