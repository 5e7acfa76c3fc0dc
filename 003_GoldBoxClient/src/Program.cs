/*
 * Starts the client and keeps it running until the window closes. It parses the command line,
 * merges any folder, look or sound options into the saved settings, then tries to open the game
 * content and wire a ClientPlayer, the ScriptRunner, audio, saves and the party menu flow around
 * it. Load failures of the listed kinds become a problem text rather than an exit, and the window
 * opens anyway. The local functions share Main's locals through closures, so assigning `game`
 * swaps the running game for every hook that reads `() => game`. Each new or loaded PorGame passes
 * through Afterwards, and WindowLook picks the first screen once the window exists.
 */
using GoldBox.Characters;
using GoldBox.Client;
using GoldBox.Client.Audio;
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Client.Screens;
using GoldBox.Client.Updates;
using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Dax;
using GoldBox.Data.Games;
using GoldBox.Data.Module.Por;
using GoldBox.Data.Por;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>Entry point of the client: options, game files, and the window.</summary>
internal partial class Program
{
    /// <summary>Parses the options, loads what the window needs, and runs it until close.</summary>
    /// <returns>Zero when it ran with the game loaded, one when it ran without it, two with a usage line when the options do not parse.</returns>
    private static int Main(string[] args)
    {
        // Parsing comes first: a bad option prints its message and the usage line and returns 2
        // before the saved settings are read or written.
        ClientOptions options;
        try { options = ClientOptions.Parse(args); }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            Console.Error.WriteLine(ex.Message);
            Console.Error.WriteLine("usage: GoldBox.Client [--game DIR] [--amiga DIR] [--cotab DIR] [--module DIR] [--art dos|best|amiga] [--save A|FILE] [--area N --at X,Y,F] [--scale K] [--stretch|--no-stretch] [--sound speaker|tandy|tandy-early|amiga|off] [--anim-speed slowest|slower|original|faster|fastest|instant] [--param WORD|--no-param] [--amiga-alt-keys|--no-amiga-alt-keys] [--amiga-grid-off-text|--no-amiga-grid-off-text] [--roster-deletes|--no-roster-deletes] [--debug|--no-debug] [--seed N]");
            return 2;
        }

        // The saved settings are the base; the block below overlays the command line on them only
        // when at least one of the listed options was given.
        ClientSettings settings = ClientSettings.Load();
        // Options that name a folder or a look/sound setting change the saved settings;
        // a run that names none changes none.
        if (options.GameDirectory != null || options.Stretch43 != null
            || options.AmigaDirectory != null || options.Art != null || options.Sound != null
            || options.ProgramWord != null || options.AnimationSpeed != null
            || options.AmigaAltKeys != null || options.AmigaGridOffText != null
            || options.RosterDeletes != null || options.DebugTools != null)
        {
            // Each `??` keeps the saved value when its option is absent, so one flag such as
            // --debug changes only that setting and saves the rest unchanged.
            settings.DebugTools = options.DebugTools ?? settings.DebugTools;
            settings.RosterDeletes = options.RosterDeletes ?? settings.RosterDeletes;
            settings.AmigaAltKeys = options.AmigaAltKeys ?? settings.AmigaAltKeys;
            settings.AmigaGridOffText = options.AmigaGridOffText ?? settings.AmigaGridOffText;
            if (options.AnimationSpeed is { } animSpeed) settings.AnimationSpeedChoice = animSpeed;
            // An empty program word clears the saved word to null, and a non-empty one replaces
            // it; null leaves it alone.
            if (options.ProgramWord != null)
                settings.ProgramWord = options.ProgramWord.Length > 0 ? options.ProgramWord : null;
            if (options.Sound != null) settings.Sound = options.Sound;
            // Folders are stored as full paths, so a relative --game given from one working
            // directory still resolves on a later run started elsewhere.
            if (options.GameDirectory != null) settings.GameDirectory = Path.GetFullPath(options.GameDirectory);
            if (options.AmigaDirectory != null) settings.AmigaDirectory = Path.GetFullPath(options.AmigaDirectory);
            if (options.Art is { } art) settings.ArtChoice = art;
            settings.Stretch43 = options.Stretch43 ?? settings.Stretch43;
            // One save after every field is merged, so the file holds either all of this run's
            // changes or, when nothing was named, none of them.
            settings.Save();
        }
        // The game folder from the settings or the environment; with neither there, the client
        // starts at its on-screen folder question (SetupScreen).
        string? gameDir = settings.GameDirectory ?? Environment.GetEnvironmentVariable("GOLDBOX_POR_DIR");
        // amigaHint holds only the settings' folder and not the environment variable; it is handed
        // to the option screens as RunningAmigaFolder.
        string? amigaHint = settings.AmigaDirectory;
        string? amigaDir = settings.AmigaDirectory ?? Environment.GetEnvironmentVariable("GOLDBOX_POR_AMIGA_DIR");
        // A blank or missing folder drops to DOS-only art. The message is printed only when a
        // folder was named but not found, so an unset folder stays silent.
        if (string.IsNullOrWhiteSpace(amigaDir) || !Directory.Exists(amigaDir))
        {
            if (!string.IsNullOrWhiteSpace(amigaDir)) Console.Error.WriteLine($"Amiga folder {amigaDir} not found: DOS art only");
            amigaDir = null;
        }
        else try { PorAmigaArt.Locate(amigaDir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // PorAmigaArt.Locate only probes the folder here; its I/O or access errors also fall
            // back to DOS-only art instead of stopping the start.
            Console.Error.WriteLine($"{ex.Message}: DOS art only");
            amigaDir = null;
        }

        // One palette is shared by the client art, the window and the intro and title screens, so
        // colour bases match across them.
        var palette = new ScreenPalette();

        UpdateService updates = UpdateService.ForThisBuild();
        // The previous update's leftovers go now, and the check starts here to run in the background.
        if (AppVersion.IsRelease) UpdateInstaller.CleanUp(UpdateInstaller.InstallRoot(AppContext.BaseDirectory));
        // The background check runs only in release builds with the start-up check switched on.
        // The task is polled by a window hotkey further down and never awaited here.
        Task<UpdateCheckResult>? launchCheck = settings.CheckUpdatesAtStart && AppVersion.IsRelease
            ? Task.Run(() => updates.CheckAsync())
            : null;

        // These locals start null and are filled only when the game loads. Lambdas and local
        // functions capture them and run later, and they test for null when loading failed.
        ClientArt? clientArt = null;
        ScriptRunner runner = new() { AnimationSpeed = settings.AnimationSpeedChoice };
        PorGame? game = null;
        ClientPlayer? player = null;
        ClientAudio? audio = null;
        AutomapSession? automap = null;
        // The debug session gets getters rather than values, so it always sees the current game
        // and fight after loads replace them.
        DebugSession debug = new(settings, runner, () => game, () => player?.FightView);
        debug.Apply(settings.DebugTools);
        // Device switches go to whatever audio is open at the time, and are ignored while there is
        // none.
        SoundSetting soundSetting = new(settings, device => audio?.SetDevice(device),
            makeAudio: null, hasAmigaEffects: () => audio?.HasAmigaEffects ?? false);
        PartyMenuFlow? partyMenu = null;
        // One highlight shared by the party menu and the area menus.
        MenuHighlight sharedHighlight = new();
        // With neither --area nor --save the client opens at the party menu. Otherwise it enters a
        // game directly, from a save or from an area and place.
        bool startAtMenu = !options.Area.HasValue && options.Save == null;
        PorViewArt? menuContent = null;
        byte[]? amigaIconPairs = null;
        PorProgramData? menuProgram = null;
        BaseItemTable? menuItems = null;
        IReadOnlyList<OptionGroup>? optionGroups = null;
        string? problem = null;
        Func<PartyMenuFlow>? makeFlow = null;
        PartyMenuFlow? hallFlow = null;
        PartyMenuFlow? menuFlow = null;
        Func<char, Action<PorGame>, PorGame>? loadSlot = null;
        // A named module skips the game-folder check. Without one, a blank or missing folder
        // becomes the problem text and nothing is loaded.
        if (options.ModuleDirectory == null && (string.IsNullOrWhiteSpace(gameDir) || !Directory.Exists(gameDir)))
        {
            problem = string.IsNullOrWhiteSpace(gameDir) ? "Pool of Radiance folder not set" : $"Pool of Radiance folder {gameDir} not found";
        }
        else try
        {
            // An explicit module folder is used as given; otherwise ResolveModuleDir builds or
            // reuses the cached module from the game folder.
            string dir = options.ModuleDirectory
                ?? ResolveModuleDir();
            IGameContent content = PorModule.Open(dir);
            Console.Error.WriteLine($"content: {content.Origin}");
            PorViewArt art = PorViewArt.Load(content);
            menuContent = art;
            amigaIconPairs = content.AmigaIconPairs();
            // Chrome's frame fields are static, so every window drawn after this uses this
            // content's border. AmigaView.On is true exactly when the client art has a frame.
            GoldBox.Client.Screens.Chrome.FrameSymbols = art.Symbols; // the original border frame for every window
            clientArt = new ClientArt(content, art, palette, settings.ArtChoice);
            GoldBox.Client.Screens.Chrome.AmigaFrame = clientArt.Frame;
            GoldBox.Client.Screens.Chrome.AmigaGadget = clientArt.Gadget;
            AmigaView.On = clientArt.Frame != null;
            // Menu lists start one row lower in the DOS look than in the AmigaView look.
            sharedHighlight.ListTop = AmigaView.On ? 0 : 1;
            // When the art choice changes while running, the chrome and AmigaView flag are
            // refreshed to match the new frame and the choice is saved at once.
            clientArt.Changed = choice =>
            {
                GoldBox.Client.Screens.Chrome.AmigaFrame = clientArt.Frame;
                GoldBox.Client.Screens.Chrome.AmigaGadget = clientArt.Gadget;
                AmigaView.On = clientArt.Frame != null;
                // Back on the original art without the Amiga sound, the Amiga score stops.
                if (choice == PorArtChoice.Original && audio?.Device != ClientSoundDevice.Amiga) audio?.PlaySong(0);
                settings.ArtChoice = choice;
                settings.Save();
            };
            Console.Error.WriteLine($"art: {ClientArt.Label(settings.ArtChoice)}");
            // The player reads memory through `game!`, so it must not touch Memory before a game
            // has been assigned.
            player = new ClientPlayer(runner, () => game!.Memory)
            {
                Resources = ClientResources.Load(content),
                Game = () => game,
                PlaySong = RouteSong,
            };
            Wire(player, () => game, settings.Journal);
            // Besides the content's menu lines, the rank words and "Level" are taught to
            // AmigaView.
            AmigaView.LearnMenuLines(player.Resources.MenuLines.Append("Novice Squire Veteran Adept Champion").Append("Level"));
            AmigaView.CallPens = content.AmigaCallPens() ?? new Dictionary<string, int>();
            AmigaView.Strings = content.AmigaStrings() ?? new Dictionary<string, string>();
            // endArt is a non-null copy of clientArt for the lambda, which looks up the "FINAL"
            // picture by block and disk.
            ClientArt endArt = clientArt;
            player.EndArt = (disk, block) => endArt.Pictures.Find("FINAL", block, disk, null, true);
            player.RecoveryArt = clientArt.Overland;
            player.InstallPaging();
            automap = new(settings, player.Qol);
            // The runner reports menu questions and answers to the player, which uses them for its
            // menu handling.
            runner.Answered = player.MenuEnded;
            runner.Asking = player.MenuAsked;
            // Open can return null, as the check below shows; the log then reads "off" and the
            // player keeps no sound.
            audio = ClientAudio.Open(content.Sound(), ClientAudio.Parse(settings.Sound), content.AmigaSound());
            Console.Error.WriteLine($"sound: {audio?.Device?.ToString().ToLowerInvariant() ?? "off"}");
            if (audio != null)
            {
                player.Sound = audio;
                // Instant sound follows the Instant animation speed. The runner pumps audio.Update
                // while a script waits, so music keeps playing during pauses.
                audio.Instant = settings.AnimationSpeedChoice == AnimationSpeed.Instant;
                runner.ServiceWhileWaiting = audio.Update;
            }
            player.SaveFolder = ClientSettings.SavesFolder;
            player.CampCare = CampCare.Options(settings, player.Qol);
            PartyTools.ConvertedSweeps = () => settings.ToolClassConversion;
            // The save book looks original slot letters up in the client's saves folder and the
            // content's own save folder. Only PorModule content supplies a module area document.
            SaveBook all = new(settings, ClientSettings.SavesFolder)
            {
                OriginalSlot = slot => ClientOptions.ResolveSave(slot.ToString(), ClientSettings.SavesFolder, content.SaveFolder),
                ModuleArea = content is PorModule ported ? ported.AreaDocument : null,
            };
            player.Saves = all;
            player.Saves.Register(player.Qol);
            player.Autosaves = new Autosave(settings);
            // The autosave's FightStarting handler is attached to the player, so an autosave can
            // run as each fight begins.
            player.FightStarting = player.Autosaves.FightStarting;
            player.ProgramWord = settings.ProgramWord;
            // A program word changed in play is saved to the settings at once.
            player.ProgramWordChanged = w => { settings.ProgramWord = w; settings.Save(); };
            PorProgramData? program = content.Program();
            menuProgram = program;
            player.Chooser.Text = new CombatText(program);
            IReadOnlyList<string>? spellNames = program?.SpellNames;
            // Spell names are installed only when the program data lists at least one; otherwise
            // the chooser keeps whatever default it has.
            if (spellNames != null && spellNames.Count > 0)
            {
                SpellNames spells = new(spellNames);
                player.Chooser.SpellName = id => spells[id];
            }
            // Difficulty is registered under "difficulty" with the settings' write and read
            // callbacks; the third callback does nothing.
            player.Qol.Register("difficulty", settings.WriteDifficulty, n => settings.ReadDifficulty(n, null), () => { });
            PorPlayer who = new(player, player, player, player, player.Chooser, true, null, player.Qol,
                () => settings.DifficultyChoice);
            // Without --seed the seed comes from the tick count, so runs differ; --seed 42 gives
            // 42 every time, and every flow and load of the run reuses this one value.
            uint seed = options.Seed ?? (uint)Environment.TickCount64;
            string? savePath = null;
            CreationTables? tables = program?.CreationTables();
            BaseItemTable? items = PorFight.Kit(content)?.Items;
            // Starting at the menu needs both the creation tables and the item types. The
            // InvalidOperationException is caught below and becomes the problem text.
            if (startAtMenu && tables == null)
                throw new InvalidOperationException("the party menu's tables were not found (not Pool of Radiance DOS v1.3?)");
            if (startAtMenu && items == null)
                throw new InvalidOperationException("no item types");
            // The character roster lives in the "characters" subfolder of the saves folder and is
            // shared by every party menu flow.
            PorRoster roster = new(Path.Combine(ClientSettings.SavesFolder, "characters"));
            // With RosterDeletes on, saving a game removes the saved party's members from the
            // roster.
            player.GameSaved = party =>
            {
                if (settings.RosterDeletes) roster.RemoveSaved(party.Members);
            };
            menuItems = items;
            // The party menu machinery is built only when both tables and items exist. Otherwise
            // makeFlow, hallFlow and loadSlot stay null, and the menu-after-defeat and in-play
            // load routes return null.
            if (tables != null && items != null)
            {
                PartyMenuTexts texts = new(program, player.Resources);
                makeFlow = MakeFlow;
                // hallFlow is the one flow behind the in-game hall; hf is a non-null copy the
                // hooks can capture.
                hallFlow = makeFlow();
                PartyMenuFlow hf = hallFlow;
                // Every hall command goes through WithGame, so it acts on the running game's
                // party, dice and memory rather than the flow's own.
                player.HallHooks.Create = () => WithGame(hf.Create);
                player.HallHooks.Drop = () => WithGame(hf.Drop);
                player.HallHooks.Modify = () => WithGame(hf.Modify);
                player.HallHooks.Add = () => WithGame(hf.Add);
                player.HallHooks.Remove = () => WithGame(hf.Remove);
                player.HallHooks.View = () => WithGame(hf.View);
                player.HallHooks.Load = LoadInHall;
                player.HallHooks.Notice = hf.TakeNotice;
                player.IconEditor = hf.EditIcon;
                if (menuContent != null)
                {
                    // Before each view page the flow's memory is refreshed from the current game,
                    // since a load may have replaced it.
                    player.ViewPage = (c, entries) =>
                    {
                        if (game is { } g) hf.GameMemory = g.Memory;
                        return hf.ViewPage(c, entries);
                    };
                }
                if (menuContent != null)
                {
                    player.ItemsPage = (c, entries, row, name) => hf.ItemsPage(c, entries, row, name);
                    player.ItemsFrame = hf.ItemsFrameDrawn;
                    player.ItemsTalk = w => hf.TextOverPage = w;
                    player.ItemsTalkFramed = on => hf.TextOverPageFramed = on;
                    player.Coins = (c, kinds, words) => hf.Coins(c, kinds, words);
                }
                loadSlot = LoadGame;

                /// <summary>A fresh party menu flow over this run's tables, roster and saves.</summary>
                PartyMenuFlow MakeFlow() =>
                    new(runner.Ask, texts, tables!, items!, roster, seed)
                    {
                        NewGame = StartGameFromParty,
                        SaveSlots = SaveSlots,
                        Saves = player!.Saves,
                        LoadGame = LoadGameInHall,
                        SaveGame = SaveInHall,
                        Highlight = sharedHighlight,
                        Resources = player.Resources,
                        ProgramWord = () => player.ProgramWord,
                        PlaySong = RouteSong,
                    };

                /// <summary>Runs a hall command against the running game's party, memory and dice.</summary>
                void WithGame(Action act)
                {
                    // With no running game the command uses whatever party and dice the flow
                    // already holds. `??=` gives the game an empty party first, so the flow and
                    // game memory share one party object.
                    if (game is { } g)
                    {
                        hf.Party = g.Memory.Party ??= new EclParty();
                        hf.Random = g.Rng;
                        hf.GameMemory = g.Memory;
                    }
                    act();
                }

                /// <summary>The hall's Load: the picked slot into the running game's party.</summary>
                void LoadInHall()
                {
                    // A cancelled slot pick returns without loading.
                    if (hf.PickSlot() is not { } slot) return;
                    if (game is { } g && g.Memory.Party is { } party)
                    {
                        try
                        {
                            // Stay keeps the hall open after the load, and Leave also tells the
                            // hall to close afterwards. In both cases the roster drops the loaded
                            // members when the setting asks for it.
                            switch (g.LoadInHall(SaveOf(slot), party))
                            {
                                case HallLoad.Stay:
                                    DropLoaded(g);
                                    return;
                                case HallLoad.Leave:
                                    DropLoaded(g);
                                    if (player!.Hall is { } hall) hall.LeaveAfterLoad = true;
                                    return;
                            }
                        }
                        catch (Exception ex) when (ex is FormatException or IOException or JsonException)
                        {
                            // A failed read is logged and reported to the flow for that slot, and
                            // the hall carries on.
                            Console.Error.WriteLine($"load {slot}: {ex.Message}");
                            hf.CouldNotLoad(slot);
                            return;
                        }
                    }
                    // Reached when no game or party is running, or when the load returns neither
                    // Stay nor Leave; the exception carries the slot.
                    throw new HallLoadException(slot);
                }
            }
            if (startAtMenu)
            {
                // The starting party menu runs in the script runner; a fault in it is rethrown so
                // the outer handler turns matching kinds into the problem text.
                partyMenu = makeFlow!();
                runner.Start(partyMenu.Run);
                if (runner.Fault is { } menuFault) throw menuFault;
            }
            else if (!options.Area.HasValue)
            {
                // Without --area, the save named by --save, or slot A, must resolve. The
                // FileNotFoundException is an IOException, so it too becomes the problem text.
                savePath = ClientOptions.ResolveSave(options.Save ?? "A", ClientSettings.SavesFolder, content.SaveFolder)
                    ?? throw new FileNotFoundException($"save {options.Save ?? "A"} not found in {ClientSettings.SavesFolder} or {content.Origin}");
                Console.Error.WriteLine($"save: {savePath}");
            }
            // Direct entry also runs inside the runner, which can stop at a question and leave it
            // pending.
            if (!startAtMenu) runner.Start(Enter);
            if (runner.Fault is { } entryFault) throw entryFault;
            // After Start, a null game with nothing pending means entry ended without producing a
            // game, which is treated as a load failure.
            if (game == null && runner.Pending == null && !startAtMenu)
                throw new InvalidOperationException("the area entry did not finish");
            if (game != null)
                Console.Error.WriteLine($"area: script {game.Vm.CurrentScript} map {game.Loop.Map?.Id} at {game.Memory.Position.X},{game.Memory.Position.Y}; entry {(runner.Pending != null ? "waiting for the player" : game.EntryRun.Reason.ToString())}");

            /// <summary>Removes a loaded party's members from the roster when the setting asks for it.</summary>
            void DropLoaded(PorGame g)
            {
                // Roster removal on load depends on the same RosterDeletes setting as removal on
                // save.
                if (settings.RosterDeletes && g.Memory.Party is { } party) roster.RemoveLoaded(party.Members);
            }

            /// <summary>The slots that have a save, for the menu's offer.</summary>
            IReadOnlyList<char> SaveSlots() =>
                [.. "ABCDEFGHIJ".Where(l => ClientOptions.ResolveSave(l.ToString(), ClientSettings.SavesFolder, content.SaveFolder) != null)];

            /// <summary>Resolves a slot's save file where the slot's live game remembered it.</summary>
            string SaveOf(char slot) => player!.Saves.PathOf(slot)
                ?? ClientOptions.ResolveSave(slot.ToString(), ClientSettings.SavesFolder, content.SaveFolder)
                ?? throw new FileNotFoundException($"save {slot} not found");

            /// <summary>The created party's game.</summary>
            PorGame StartGameFromParty(EclParty party, uint s) =>
                game = Afterwards(PorGame.NewGame(content, art, party, who, s));

            /// <summary>The party menu's Load: the slot's game, opened at the party menu.</summary>
            PorGame LoadGameInHall(char slot, uint s, Action<PorGame> started)
            {
                PorGame loaded;
                try
                {
                    // The marker counter and map of the current game carry into the loaded one.
                    // The started callback replaces `game` again and marks the party menu as
                    // underneath when the save's interface state is non-zero.
                    game = loaded = Afterwards(PorGame.LoadAtPartyMenu(content, art, SaveOf(slot), who, s,
                        game?.Memory.MarkerCounter ?? 0,
                        g => { game = Afterwards(g); DropLoaded(g); player!.PartyMenuUnder = g.LoadedInterfaceState != 0; started(g); },
                        game?.Loop.Map));
                }
                finally { player!.PartyMenuUnder = false; }
                return loaded;
            }

            /// <summary>The party menu's Save.</summary>
            string SaveInHall(char slot, EclParty party, PorGame loaded) => player!.SaveAtPartyMenu(slot, party, content, loaded);

            /// <summary>Loads a slot's game in play, keeping the running game's text and picture state.</summary>
            PorGame LoadGame(char slot, Action<PorGame> started)
            {
                // The running game's picture and text-typing flags carry into the loaded game;
                // without a running game they default to false and true.
                bool armed = game?.Memory.PictureArmed ?? false;
                bool typing = game?.Memory.TypesText ?? true;
                return game = Afterwards(PorGame.FromSave(content, art, SaveOf(slot), who, seed,
                    game?.Memory.MarkerCounter ?? 0,
                    g => { g.Memory.PictureArmed = armed; g.Memory.TypesText = typing; game = Afterwards(g); DropLoaded(g); started(g); },
                    game?.Loop.Map));
            }

            /// <summary>Enters the game named on the command line: an area and place, or a save.</summary>
            void Enter()
            {
                // An area with a place enters there, passing the place's three parts; otherwise
                // the save resolved above is opened.
                if (options.Area is { } area && options.At is { } at)
                    game = PorGame.Enter(content, art, area, at.Item1, at.Item2, at.Item3, who, seed, g => game = Afterwards(g));
                else
                    game = PorGame.FromSave(content, art, savePath!, who, seed, 0, g => game = Afterwards(g), null);
            }
        }
        catch (Exception ex) when (ex is IOException or FormatException or ArgumentException
            or InvalidOperationException or UnauthorizedAccessException or DaxFormatException
            or EclVmFault or JsonException or UnknownEclProfileException or EclProfileNotRunnableException
            or ModuleHasNoVmException)
        {
            // Every listed failure while loading ends up as one problem line; the window still
            // opens and Main returns 1.
            problem = $"could not load the game files: {ex.Message}";
        }
        if (problem != null) Console.Error.WriteLine(problem);
        // windowRef stays null until the window exists, so option hooks fired earlier do nothing.
        GoldBoxGame? windowRef = null;
        // The option groups are built once and shared by the party menu and area screens; each
        // hook applies its change to the running client at once.
        optionGroups = OptionGroups.Build(settings, new OptionHooks
        {
            Animation = speed =>
            {
                runner.AnimationSpeed = speed;
                if (audio != null) audio.Instant = speed == AnimationSpeed.Instant;
            },
            AmigaAltKeys = alt =>
            {
                if (windowRef != null) windowRef.Input.AmigaAltKeys = alt;
            },
            AmigaGridOffText = enabled => AmigaView.GridOffText = enabled,
            RunningAmigaFolder = amigaHint,
            UpdateScreen = (font, host) => MakeUpdateScreen(font, host),
            Scaling = mode => { if (windowRef != null) windowRef.Scaling = mode; },
            ShrinkToFit = on => { if (windowRef != null) windowRef.ShrinkToFit = on; },
            Font = on => ApplyReadableFont(menuContent?.Font, on),
            Journal = on => { if (player != null) player.Journal.Recording = on; },
            Debug = debug.Apply,
            Pads = () => windowRef?.Pads ?? System.Array.Empty<PadInfo>(),
            PadState = slot => windowRef?.PadState(slot) ?? default,
            ActivePad = () => windowRef?.ActivePad,
            PadChoice = choice => { if (windowRef != null) windowRef.PadChoice = choice; },
        });
        PartyQol.Settings = settings;
        WeaponSetQol.Settings = settings;
        // Weapon sets are registered only when a player exists; without one the race store is a
        // fresh empty one.
        if (player != null) WeaponSetQol.Register(player.Qol, () => player.PartyMembers);
        RaceHackStore raceHack = player == null ? new RaceHackStore() : RaceHackStore.For(player.Qol);
        PartyWatch partyWatch = new PartyWatch();

        // The setup screen comes up only when the game folder, not a named module, is at fault.
        string? setupProblem = problem != null && options.ModuleDirectory == null
            ? problem : null;

        // WindowLook is handed to the window as the first-screen builder; the saved scale, stretch
        // and pad settings are applied up front.
        var window = new GoldBoxGame(WindowLook, ClientSettings.LoadBindings(), options.Scale)
        {
            Problem = problem,
            Stretch43 = settings.Stretch43,
            Scaling = settings.ScalingChoice,
            ShrinkToFit = settings.ShrinkToFit,
            Palette = palette, PadChoice = settings.PadChoice,
        };
        try
        {
            window.Input.SkipPauses = settings.SkipPauses;
            ApplyReadableFont(menuContent?.Font, settings.ReadableFont);
            // windowRef is set before the panels and hotkeys that read it are added.
            windowRef = window;
            // The HUD shows the menu's party, the game's or the fight's as PartyShown picks. The
            // acting one is nobody while the party menu is open, the fight's current inside a
            // fight, else the party's current.
            var party = new PartyHud(() => game?.Art.Font ?? menuContent?.Font, () => settings.PartyHud,
                () => PartyHud.PartyShown(menuFlow?.Party, game?.Memory.Party, player?.FightView.Fight), () => player?.Resources,
                // The one acting now: the fight's current in a fight, else the party's; nobody during the menu.
                () => menuFlow != null ? null
                    : !(player?.FightView.Active ?? false) ? game?.Memory.Party?.Current
                    : player!.FightView.Current);
            window.SidePanels.Add(party.Picture);
            // The automap side panel is hidden while a party menu is open.
            window.SidePanels.Add(() => menuFlow == null ? automap?.Panel(clientArt?.Overland) : null);
            window.Hotkeys.Add((top, input) => debug.Hotkey(top, input, window, menuContent?.Font ?? game?.Art.Font));
            window.Hotkeys.Add((top, input) => // the launch check's offer, once it has finished
            {
                // Until the background check completes the hotkey passes; once complete it is
                // cleared, and only a successful Available result pushes the update screen.
                if (launchCheck is not { IsCompleted: true } finished) return false;
                launchCheck = null;                                                  // the one offer a run makes
                if (!finished.IsCompletedSuccessfully || finished.Result.Outcome != UpdateCheckOutcome.Available)
                    return false;
                window.Push(MakeUpdateScreen(menuContent?.Font ?? game?.Art.Font ?? SetupScreen.Font, window, finished.Result));
                return true;
            });
            window.Input.AmigaAltKeys = settings.AmigaAltKeys;
            AmigaView.GridOffText = settings.AmigaGridOffText;
            window.Input.ToggleSound = soundSetting.ToggleMute;
            if (player != null) player.Quit = window.Exit; // campaign Quit ends the client
            // Run blocks until the window closes; the runner and audio are disposed after that,
            // and the window in the finally block.
            window.Run();
            runner.Dispose();
            audio?.Dispose();
            return problem == null ? 0 : 1;
        }
        finally { window?.Dispose(); }

        /// <summary>Plays a song unless the original art runs without the Amiga sound.</summary>
        void RouteSong(int song)
        {
            // Songs are skipped when the art is absent or original and the sound device is not the
            // Amiga one, so the DOS look stays silent.
            if ((clientArt == null || clientArt.Choice == PorArtChoice.Original) && audio?.Device != ClientSoundDevice.Amiga) return;
            audio?.PlaySong(song);
        }

        /// <summary>The module built from the game folder, with the Amiga art when it can be imported.</summary>
        string ResolveModuleDir()
        {
            // Without an Amiga folder the module is built from the game folder alone. If the
            // import fails, the build is retried without it rather than failing the start.
            if (amigaDir == null) return PorModuleCache.Ensure(gameDir!, ClientSettings.ModuleCacheFolder, null);
            try
            {
                return PorModuleCache.Ensure(gameDir!, ClientSettings.ModuleCacheFolder, amigaDir);
            }
            catch (Exception ex) when (ex is DaxFormatException or FormatException or IOException)
            {
                Console.Error.WriteLine("Amiga art not imported (" + ex.Message + "): DOS art only");
                return PorModuleCache.Ensure(gameDir!, ClientSettings.ModuleCacheFolder, null);
            }
        }

        /// <summary>Hooks a new or loaded game up to the client's sound, effects and automap.</summary>
        PorGame Afterwards(PorGame g)
        {
            // Every new or loaded game gets the player's sound, outside effects, AmigaView text
            // rules and the automap.
            g.Loop.Sound = player!.Sound;
            player.ShowOutsideEffects(g);
            g.Vm.AmigaTextRules = () => AmigaView.On;
            automap?.Attach(g);
            return g;
        }

        /// <summary>Builds one update-status screen; one builder for About and the launch offer.</summary>
        UpdateScreen MakeUpdateScreen(TextFont font, IScreenHost host, UpdateCheckResult? found = null) =>
            new(font, host,
                ct => updates.CheckAsync(ct),
                (release, progress) => InstallUpdateAsync(release, progress),
                AppVersion.IsRelease,
                onRestart: SelfRestart,
                preFound: found);

        /// <summary>Downloads and installs one release.</summary>
        async Task InstallUpdateAsync(UpdateRelease release, IProgress<double> progress)
        {
            // The install root must be writable before anything is downloaded. The archive goes
            // under its ".update" subfolder, and the install is given the program's path relative
            // to that root.
            string installRoot = UpdateInstaller.InstallRoot(AppContext.BaseDirectory);
            if (!UpdateInstaller.CanWrite(installRoot))
                throw new UnauthorizedAccessException($"cannot write to {installRoot}");
            string program = Environment.ProcessPath ?? throw new InvalidOperationException("no program path");
            string archive = Path.Combine(installRoot, ".update", release.AssetName);
            await updates.DownloadAsync(release, archive, progress).ConfigureAwait(false);
            // Progress is forced to 1.0 after the download, before the install step runs.
            progress.Report(1.0);
            UpdateInstaller.Install(archive, installRoot, Path.GetRelativePath(installRoot, program));
        }

        /// <summary>The party menu screen over a flow, with its route into play and the characters screen.</summary>
        IScreen MenuScreen(PartyMenuFlow flow, IScreenHost host) =>
            new PartyMenuScreen(menuFlow = flow, runner, host, menuContent!.Font, player!.Resources, clientArt,
                g => AreaScreenFor(g, 'A', host))
            {
                Program = menuProgram, Items = menuItems, OptionGroups = optionGroups,
                Sound = soundSetting, StartWord = player.ProgramWordSetting,
                Characters = () =>
                {
                    // Saved characters are checked against CharacterSources when it gives a check,
                    // else against the program's rules when there are any.
                    var screen = new CharactersScreen(menuContent.Font, host,
                        new CharacterLibrary(CharacterPaths.Library),
                        Path.Combine(ClientSettings.SavesFolder, "characters"), ClientSettings.SavesFolder,
                        CharacterSources() ?? (menuProgram is { } rules ? new PorRulesCheck(rules, null) : null))
                    {
                        Context = new TransferContext { Cotab = OpenCotab(), AmigaIconPairs = amigaIconPairs },
                        SpellName = player.Resources.SpellName,
                    };
                    screen.ItemName = ItemName;
                    // The --cotab program is opened once more here, for the rules check,
                    // separately from the one in the transfer context.
                    CotabProgram? cotab = OpenCotab();
                    screen.CotabCheck = cotab != null ? new CotabRulesCheck(cotab) : null;
                    screen.GameFolders = GameFolders();
                    return screen;
                },
            };

        /// <summary>An item's display name.</summary>
        string ItemName(byte[] it) => ItemNames.Compose(it, player!.Resources.ItemWord, false).Trim();

        /// <summary>The game folders known to this run, by kind.</summary>
        Dictionary<string, string> GameFolders()
        {
            Dictionary<string, string> folders = new();
            // Only folders known to this run are listed: the game folder under "por-dos" and
            // --cotab under "cotab-dos".
            if (!string.IsNullOrWhiteSpace(gameDir)) folders["por-dos"] = gameDir;
            if (options.CotabDirectory is { } cotabDir) folders["cotab-dos"] = cotabDir;
            return folders;
        }

        /// <summary>The --cotab program, or null when none is named or it cannot be read.</summary>
        CotabProgram? OpenCotab()
        {
            try
            {
                // An unreadable --cotab folder is logged and treated as not named.
                return options.CotabDirectory is { } cotabDir ? CotabProgram.Open(cotabDir) : null;
            }
            catch (Exception ex) when (ex is IOException or FormatException)
            {
                Console.Error.WriteLine("--cotab: " + ex.Message);
                return null;
            }
        }

        /// <summary>A fresh party menu after a defeat; null when there is none to offer.</summary>
        IScreen? PartyMenuFromAbsence(IScreenHost host)
        {
            // With no flow builder, menu art or player there is no party menu to offer.
            if (makeFlow == null || menuContent == null || player == null) return null;
            PartyMenuFlow flow = makeFlow();
            runner.Start(flow.Run);
            // A fault while starting the new menu is logged and the defeat route gets null.
            if (runner.Fault is { } fault) { Console.Error.WriteLine($"party menu: {fault}"); return null; }
            return MenuScreen(flow, host);
        }

        /// <summary>Loads a slot in play and opens its area; null when nothing was loaded.</summary>
        IScreen? LoadSlotScreen(char slot, IScreenHost host)
        {
            // Without loadSlot, set only when the party menu machinery exists, in-play loading is
            // off.
            if (loadSlot == null) return null;
            PorGame? before = game;
            PorGame? loaded = null;
            runner.Start(() => loadSlot(slot, g => loaded = g));
            // On a fault the previous game is restored, since a load may already have replaced
            // `game`.
            if (runner.Fault is { } loadFault) { Console.Error.WriteLine($"load: {loadFault}"); game = before; return null; }
            return loaded != null ? AreaScreenFor(loaded, slot, host) : null;
        }

        /// <summary>The area menus' shared highlight, read from the save when no party menu ran.</summary>
        MenuHighlight PreAreaHighlight(PorGame g, char letter)
        {
            // When the run started at the party menu, its highlight carries over. Otherwise the
            // area menu index is read from the slot's save folder.
            if (partyMenu == null) sharedHighlight.Index = ExploreScreen.LoadMenuIndex(g.Content.SaveFolder, char.ToUpperInvariant(letter));
            return sharedHighlight;
        }

        /// <summary>The explore screen for a game, with the party menu closed.</summary>
        ExploreScreen AreaScreenFor(PorGame g, char letter, IScreenHost host)
        {
            // Clearing menuFlow marks the party menu as closed, which brings back the HUD's acting
            // member and the automap panel.
            menuFlow = null;
            return BuildExploreScreen(g, letter, host);
        }

        /// <summary>The explore screen with its menus, loads, automap, journal, debug and tool routes.</summary>
        ExploreScreen BuildExploreScreen(PorGame g, char letter, IScreenHost host)
        {
            var screen = new ExploreScreen(g, player!, runner, host, letter, clientArt,
                    PreAreaHighlight(g, letter));
            // The in-play party pages reuse the hall flow as an overlay, and their route into play
            // returns null.
            screen.PartyPages = hallFlow is { } hf && menuContent != null
                    ? () => new PartyMenuScreen(hf, runner, host, menuContent.Font, player!.Resources,
                        clientArt, _ => null)
                    { Program = menuProgram, Items = menuItems, Overlay = true, OptionGroups = optionGroups,
                        Sound = soundSetting, StartWord = player.ProgramWordSetting }
                    : null;
            screen.LoadSave = slot => LoadSlotScreen(slot, host);
            // The menu after a defeat, the automap, journal, debug monitor and party tools each
            // return null when their setting is off or the needed part is missing.
            screen.PartyMenu = () => !settings.AfterDefeatMenu ? null :
                PartyMenuFromAbsence(host);
            screen.Automap = () => !settings.Automap || automap == null ? null :
                new AutomapScreen(automap, g, g.Art.Font, host,
                    clientArt?.Overland) { Debug = debug };
            screen.AutomapOn = () => settings.Automap && automap != null;
            screen.Journal = () => !settings.Journal || player == null ? null :
                new JournalScreen(g.Art.Font, host, player.Journal);
            screen.DebugMonitor = () => !debug.On ? null : new EclMonitorScreen(debug, g.Art.Font, host);
            screen.DebugMonitorOn = () => debug.On;
            screen.OptionGroups = optionGroups;
            screen.Sound = soundSetting;
            screen.PartyTools = h =>
                !settings.AnyPartyTool || player == null ? null
                : new PartyToolsScreen(menuContent?.Font ?? g.Art.Font, h,
                    PartyToolsContext.For(player, settings, raceHack));
            // Each party watch tick passes the current party, fight state and settings to the one
            // PartyWatch made above.
            screen.PartyWatch = (party, fighting) => partyWatch.Tick(party, fighting, settings);
            screen.Info = new InfoPanels(g.Art.Font, host, player!.Resources,
                () => settings.CombatInfo, () => settings.PartyHud)
                { Fight = player.FightView, Party = () => g.Memory.Party! };
            return screen;
        }

        /// <summary>The folder the setup screen starts in: the game folder's parent, else the user's home.</summary>
        string ParentFolder()
        {
            // The setup screen starts in the saved game folder's parent when that exists, else in
            // the user's home folder.
            if (settings.GameDirectory is { } dir
                && Directory.GetParent(dir)?.FullName is { } parent && Directory.Exists(parent))
                return parent;
            return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        /// <summary>Starts this program again with the run's own arguments, bar --game, whose folder the settings now hold.</summary>
        void SelfRestart()
        {
            List<string> forwarded = [];
            for (var i = 0; i < args.Length; i++)
                if (args[i] is "--game") i++; else forwarded.Add(args[i]);
            if (Environment.ProcessPath is not { } program) return;
            ProcessStartInfo start = new(program) { UseShellExecute = false };
            // Under the dotnet host the program path is the host itself, so the client's assembly
            // is passed as the first argument.
            if (Path.GetFileNameWithoutExtension(program)
                .Equals("dotnet", StringComparison.OrdinalIgnoreCase)) // run under the muxer
                start.ArgumentList.Add(typeof(GoldBoxGame).Assembly.Location);
            foreach (string arg in forwarded) start.ArgumentList.Add(arg);
            try { Process.Start(start); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
            {
                // A failed start is only logged, and the current window still closes on its own
                // path.
                Console.Error.WriteLine($"could not start again ({ex.Message}): start the Client by hand");
            }
        }

        /// <summary>The window's first screen: the folder question, the party menu with its introduction, or the area.</summary>
        IScreen? WindowLook(IScreenHost host)
        {
            // A game-folder problem opens the folder question; a chosen folder is saved, the
            // client starts again and this window quits.
            if (setupProblem != null)
                return new SetupScreen(host, setupProblem, ParentFolder(), folder =>
                {
                    settings.GameDirectory = Path.GetFullPath(folder);
                    settings.Save();
                    SelfRestart();
                    host.Quit();
                });
            if (partyMenu != null && player != null && menuContent != null)
            {
                IScreen intro = MenuScreen(partyMenu, host);
                // The program word skips the introduction.
                if (clientArt != null && !HallScreens.IsProgramWord(player.Resources.HallTexts, player.ProgramWord))
                {
                    if (clientArt.AmigaIntroPages() is { } areaPages)
                    {
                        // The menu is pushed beneath the intro so it shows when the intro ends.
                        // Song 1 plays over the intro, and Done switches to song 0.
                        host.Push(intro);
                        audio?.PlaySong(1); // the introduction's music
                        return new AmigaIntroScreen(areaPages, palette, host) { Done = () => audio?.PlaySong(0) };
                    }
                    PorArtImage? logo = clientArt.IntroLogo();
                    PorArtImage? title = clientArt.IntroTitle();
                    IntroScreen introScreen = new(logo, logo == null ? 0 : palette.Base(logo.PaletteRgb),
                        title, title == null ? 0 : palette.Base(title.PaletteRgb),
                        menuContent.Font, n => menuProgram?.Texts.GetValueOrDefault("Intro." + n.ToString(CultureInfo.InvariantCulture)), host);
                    // An intro with nothing to show is skipped, and the menu opens directly.
                    if (introScreen.Empty) return intro;
                    host.Push(intro);
                    return introScreen;
                }
                return intro;
            }
            if (game == null || player == null) return null;
            // The area screen's slot letter is 'A' for --area, else the letter of the named save.
            char letter = options.Area.HasValue ? 'A' : ClientOptions.SlotOf(options.Save ?? "A");
            ExploreScreen first = AreaScreenFor(game, letter, host);
            PorArtImage? titleArt = clientArt?.Title();
            // With title art the title screen is shown first and the area screen waits beneath it.
            if (titleArt == null) return first;
            host.Push(first);
            return new TitleScreen(titleArt, palette.Base(titleArt.PaletteRgb), host);
        }
    }

    /// <summary>Switches the journal's recording and hooks it to the running game's place.</summary>
    internal static void Wire(ClientPlayer p, Func<PorGame?> game, bool on)
    {
        // Where reads the running game lazily, so journal entries are placed in whichever game is
        // current when written.
        p.Journal.Recording = on;
        p.Journal.Where = () => game() is { } g ? JournalPlace.Of(g) : null;
        p.Journal.Register(p.Qol);
    }

    /// <summary>Switches a font's readable raster on or off.</summary>
    internal static void ApplyReadableFont(TextFont? font, bool on)
    {
        // Readable true swaps in the shared readable raster; false returns the font to its own
        // glyphs. A null font is skipped.
        if (font != null) font.Readable = on ? ReadableFont.Instance : null;
    }
}
