using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using GoldBox.Core.Game;
using GoldBox.Data.Games;

using GoldBox.Data.Module;
using GoldBox.Data.Module.Por;
using GoldBox.Core.Ecl.Profiles;
namespace GoldBox.Data.Por;

/// <summary>The engine driven over Pool of Radiance data: the VM, the loaded memory, the
/// explore loop, the encounter host and the original qol sections, which must re-arm the
/// engine when the ruleset changes mid-game.</summary>
public sealed partial class PorGame
{
    /// <summary>The script the original runs after New Game (ent0.ecl entry 0); see
    /// GoldBoxInternal-s7.txt: "Entry 0 in ENT0.ECL is the new game script".</summary>
    public const int NewGameScript = 0;
    /// <summary>ENT0.ECL's block (data/por/REVIEWED-SOLUTIONS.md, Part II):
    /// disk*100+block = DiskBlockMap[386..392] =
    /// CurrentDisk 3,3,3,4,3,3,3  CurrentBlock 0,1,2,3,4,5,6.</summary>
    public const int NewGameDisk = 3;
    /// <summary>The party's start square and facing: (15,1), facing 6.</summary>
    public const int NewGameX = 15;
    public const int NewGameY = 1;
    public const int NewGameFacing = 6;

    AreaMap _loadBuffer;

    public IGameContent Content { get; }
    public PorViewArt Art { get; }
    public EclVm Vm { get; }
    public EclMemory Memory => Vm.Memory;
    public AreaLoop Loop { get; }
    public EncounterHost Encounter { get; }
    public AreaHost AreaHost { get; }
    public TurboPascalRandom Rng { get; }
    public QolSaveSections Qol { get; }
    public CampState Camp { get; }
    public EffectHandlers OutsideEffects { get; }
    public FightKit Kit { get; }
    /// <summary>Set by FromSave: where the entry 0 run stopped, as the vb8e startup would put
    /// it (Running stops at 50, WaitingForDelay at an entry 0 delay point).</summary>
    public EclRunResult? EntryRun { get; private set; }

    public static PorGame FromSave(IGameContent content, PorViewArt art, string savePath,
        PorPlayer player, uint seed, int markerCounter = 0, Action<PorGame>? started = null,
        AreaMap? mapBuffer = null)
    {
        var (doc, problem) = ReadSave(content, savePath);
        var game = StartLoaded(content, art, doc, player, seed, markerCounter, started, mapBuffer: mapBuffer);
        // Insert(0) puts the read problem ahead of the Check results that Loaded has already
        // added. ApplyInHall appends it after them instead.
        if (problem is not null) game.Vm.Diagnostics.Insert(0, problem);
        return game;
    }

    /// <summary>A read-only save: the engine file, or the original loaded into it in memory
    /// (ECL-SAVES.md §of this edition).</summary>
    public static PorGame FromSave(IGameContent content, PorViewArt art, byte[] save,
        string saveDir, PorPlayer player, uint seed, string? fileName = null,
        int markerCounter = 0, Action<PorGame>? started = null, AreaMap? mapBuffer = null)
    {
        var (doc, problem) = ConvertOriginal(content, save, saveDir, fileName);
        var game = StartLoaded(content, art, doc, player, seed, markerCounter, started, true, mapBuffer);
        if (problem is not null) game.Vm.Diagnostics.Insert(0, problem);
        return game;
    }

    static (EngineSaveDocument Doc, string? Problem) ReadSave(IGameContent content,
        string savePath)
    {
        if (!PorEngineSave.IsEngineSave(savePath))
            return ConvertOriginal(content, File.ReadAllBytes(savePath),
                Path.GetDirectoryName(Path.GetFullPath(savePath))!, Path.GetFileName(savePath));
        return (PorEngineSave.Read(savePath), null);
    }

    /// <summary>The original loaded in memory: the bytes are read where they sit, the engine
    /// memory and the qol sections are rebuilt, and no file or save folder is touched
    /// (ECL-SAVES.md §of this edition).</summary>
    static (EngineSaveDocument Doc, string? Problem) ConvertOriginal(IGameContent content,
        byte[] save, string saveDir, string? fileName)
    {
        var identity = PorEngineSave.Identity(content);
        try
        {
            return (PorEngineSave.FromFolders(save, fileName, identity,
                content.LoadBlock,
                [saveDir, .. (content.SaveFolder is { } folder ? new[] { folder } : [])]), null);
        }
        catch (Exception e) when (e is IOException or FormatException)
        {
            // An unreadable party file costs the companion sections and the party itself,
            // never the save: the original's own ECLSAVEx reads carry no error checks.
            return (PorEngineSave.FromOriginal(save, readFile: null, identity), "party files not loaded: " + e.Message);
        }
    }

    /// <summary>Restore in memory; no file is touched and the qol sections stay empty.</summary>
    public static PorGame FromSave(IGameContent content, PorViewArt art, EngineSaveDocument save,
        PorPlayer player, uint seed, int markerCounter = 0, Action<PorGame>? started = null)
        => StartLoaded(content, art, save, player, seed, markerCounter, started);

    static PorGame StartLoaded(IGameContent content, PorViewArt art, EngineSaveDocument save,
                               PorPlayer player, uint seed, int markerCounter, Action<PorGame>? started,
                               bool originalFile = false, AreaMap? mapBuffer = null)
    {
        var game = Loaded(content, art, save, player, seed, originalFile, mapBuffer);
        // The callback runs before entry 0, so anything it hooks up sees the entry's first prints
        // and draws.
        started?.Invoke(game);
        // A party-menu save (mode 0) holds no running script: it begins as the menu's Begin does.
        if (game.LoadedInterfaceState != 0) game.RunLoadedEntry(markerCounter);
        else game.RunNewGameEntry();
        return game;
    }

    /// <summary>The mode byte the save held at offset 22 (PorSaveGame.InterfaceState);
    /// the startup branches on it and leaves it be.</summary>
    public byte LoadedInterfaceState { get; private set; }

    /// <summary>Restore a save leaving entry 0 unrun, for the GameDlg boot that carries on
    /// with PoolShell's post-menu sequence (s7:3800+) and runs entry 0 itself; see
    /// <see cref="RunLoadedEntry"/>.</summary>
    public static PorGame LoadAtPartyMenu(IGameContent content, PorViewArt art,
        string savePath, PorPlayer player, uint seed, int markerCounter = 0,
        Action<PorGame>? started = null, AreaMap? mapBuffer = null)
    {
        var (doc, problem) = ReadSave(content, savePath);
        var game = Loaded(content, art, doc, player, seed, mapBuffer: mapBuffer);
        if (problem is not null) game.Vm.Diagnostics.Insert(0, problem);
        started?.Invoke(game);
        if (game.LoadedInterfaceState != 0) game.RunLoadedEntry(markerCounter);
        else game.Memory.MarkerCounter = markerCounter; // vb8e:8461 rebuilds it on the menu path too
        return game;
    }

    static PorGame Loaded(IGameContent content, PorViewArt art, EngineSaveDocument save,
                          PorPlayer player, uint seed, bool originalFile = false,
                          AreaMap? mapBuffer = null)
    {
        // Check runs against the document before any of it reaches memory. Its results go onto the
        // new VM's diagnostics.
        var check = PorEngineSave.Check(save, content.VmProfile, PorEngineSave.Identity(content));
        var sg = PorEngineSave.ToSaveGame(save);
        var game = new PorGame(content, art, player, seed);
        game.Vm.Diagnostics.AddRange(check);
        player.Qol?.Restore(save);
        // A save that yields no party leaves Memory.Party as the constructor left it.
        if (game.ReadLoadedParty(save, originalFile) is { } party) game.Memory.Party = party;
        sg.ApplyTo(game.Memory);
        // InterfaceState 3 in the parental pair: 3267-3270 lay down the animated
        // interface and join the redraw timer, where 3290-3291 set 4 without animation.
        game.Memory.MenuAnimates = game.Memory.Read(0x4aff) != 0;
        game.LoadedInterfaceState = sg.InterfaceState;
        // The script is set before ReloadSavedMap, which reads the map and wall sets under the
        // saved block.
        game.Vm.SetCurrentScript(sg.CurrentBlock, sg.Disk);
        game.ReloadSavedMap();
        game.LoadRecovery();
        // A save that read no map still gets one: every move and list that walks
        // the loop must not find an empty slot.
        if (game.Loop.Map is null)
            game.Loop.SetMap(game._loadBuffer = mapBuffer ?? AreaMap.Unread());
        return game;
    }

    EclParty? ReadLoadedParty(EngineSaveDocument save, bool originalFile = false)
    {
        var party = PorEngineSave.Party(save);
        // Only parties from an original file or from a document with a Source are refreshed. A
        // document built in memory keeps its members as they are. LevelTables is passed as null
        // when Program() returns null.
        if (party is not null && (originalFile || save.Source is not null))
            PorParty.RefreshOnLoad(party, Content.Program()?.LevelTables());
        return party;
    }

    /// <summary>The file's map is the one the saved script draws, and its wall rows and counts
    /// follow (RecalcBlockVars, entry 0 at s7:6075 between ReadMap and GetFileBlock). The disk
    /// and number slots were just overwritten with the save's own values, so the map is re-read
    /// under the values the original had there.</summary>
    void ReloadSavedMap()
    {
        // View mode 2 and above reloads only the marker slots. The map and wall sets are left as
        // they are.
        if (Memory.ViewMode >= 2)
        {
            Loop.ReloadMarkerSlots();
            return;
        }

        Loop.LoadMap(Memory.Read(0x49c5));
        Art.WallCache.Restore(Memory);
        for (var slot = 1; slot <= 3; slot++)
        {
            // The slot word is read as signed, so 0xFFFF becomes -1 and the slot is skipped; only
            // the low byte of a non-negative set is loaded, so 0x0105 loads set 5.
            var set = unchecked((short)Memory.Read((ushort)(0x4af9 + slot)));
            var disk = Memory.Read((ushort)(0x4afc + slot)) & 0xff;
            // UnstartedSave writes every slot as -1, so an unstarted kit loads no wall set here.
            if (set >= 0) AreaHost.LoadWallSet(disk, set & 0xff);
        }
    }

    /// <summary>One savegame-menu selection from the party menu, after vb8e
    /// LoadMenuFile:7290: a save on disk applies and the caller stays in
    /// the menu; anything the load will not leave running reports false (7313-7314) and the
    /// menu falls back.</summary>
    public bool LoadInMenu(string savePath, EclParty party) // vb8e:7290
    {
        var (doc, problem) = ReadSave(Content, savePath);
        var sg = PorEngineSave.ToSaveGame(doc);
        // The test comes before ApplyInHall, so an area save reports false without changing memory
        // or the party.
        if (sg.InterfaceState != 0) return false;
        ApplyInHall(doc, problem, party);
        return true;
    }

    /// <summary>One load from the hall's own party menu, after the switch at vb8e 707f:
    /// a save made at camp hands the game back to the camp menu (passed to the shell as
    /// the new GameArea's third argument, .TCSbat:4430-4432), and an area save is entered,
    /// re-arming the loop. The row numbers are the list's own, fixed while the menu is up.</summary>
    public HallLoad LoadInHall(string savePath, EclParty party) // vb8e:7270
    {
        var (doc, problem) = ReadSave(Content, savePath);
        var sg = PorEngineSave.ToSaveGame(doc);
        // An area save from another block or disk is handed back unapplied. An area save from the
        // current block is applied in place and returns CarryOn. A menu save returns StayInMenu.
        if (sg.InterfaceState != 0 && (sg.CurrentBlock != Vm.CurrentScript || sg.Disk != Vm.CurrentDisk))
            return HallLoad.EnterArea; // s7:83f6-8446 compare the block slots before any read
        if (ApplyInHall(doc, problem, party) != 0) return HallLoad.CarryOn; // vb8e:7313-7314
        return HallLoad.StayInMenu;
    }

    /// <summary>The shared part of the two hall loads: the memory, the party presented to the
    /// member computers (ECLSAVE1.c followed by ScriptEd.c's RefreshPartyCHARXDS, all but the
    /// file-only block writes), the programming and the warped flag, and InterfaceState 0 which
    /// tells the box no save yet exists and must be built again.</summary>
    byte ApplyInHall(EngineSaveDocument doc, string? problem, EclParty party)
    {
        var check = PorEngineSave.Check(doc, Content.VmProfile, PorEngineSave.Identity(Content));
        var sg = PorEngineSave.ToSaveGame(doc);
        Vm.Diagnostics.AddRange(check);
        Qol?.Restore(doc);
        if (problem is not null) Vm.Diagnostics.Add(problem);
        // The mode byte alone decides what happens: 3250 calls the load routine whenever the
        // file holds a populated block, which is every saved area and every new game kit.
        var members = ReadLoadedParty(doc)?.Members ?? [];
        sg.ApplyTo(Memory);
        Memory.MenuAnimates = Memory.Read(0x4aff) != 0;
        // The caller's party object is refilled in place, so every holder of that reference sees
        // the loaded members. CurrentIndex is -1 when the list is empty.
        party.Members.Clear();
        party.Members.AddRange(members);
        party.CurrentIndex = party.Members.Count > 0 ? 0 : -1;
        Memory.Party = party;
        // This runs after Memory.Party points at the refilled party.
        Memory.SpellGlobals.PartyReplaced();
        LoadedInterfaceState = sg.InterfaceState;
        Memory.InterfaceState = sg.InterfaceState;
        // 7317: an in-area save wakes the entry machinery, so the menu can reach the world
        // through a selection instead of the startup restore, which stays spent.
        if (sg.InterfaceState != 0) Vm.LoadingSave = true;
        ReloadSavedMap();
        LoadRecovery();
        return sg.InterfaceState;
    }

    void LoadRecovery() // s7:6460-6463
    {
        // A zero at 0x4aa2 skips recovery. Recovery also needs the VM to hold overland tables.
        if (Memory.Read(0x4aa2) == 0) return;
        if (Vm.OverlandRecovery is { } tables)
            AreaHost.OverlandRecovery(tables, animated: false, Rng.Next);
    }

    /// <summary>Entry 0's post-startup: PoolShell's post-menu sequence (s7:3806-3810:
    /// the programming test, ent0:StartGame, 7108 and graphics-parameter) followed
    /// by the shell's own entry. ent0 has no save branch: syswords 0 13 (s7:4357) flags an
    /// applied save, and 15 takes the new-game script (0) with no SetMap of its own. When the
    /// map still short AFTER the loaded block runs set_map itself (the map may be absent from the save),
    /// the original's startup LoadMap finds slot 0 and LoadSheets runs every step afterwards
    /// with no map.</summary>
    void RunLoadedEntry(int markerCounter = 0)
    {
        // ECLSAVEx paints the area (s7:8568-8609, the big bar and the four GetMapDecode
        // tiles) at entry, before StartGame, so the box is complete while entry 0 scrolls.
        // The block draw comes later on screen but earlier in time, and DrawLoadedInterface's
        // flag save kept a running block from clearing the walls (pass 2).
        void PairDraw() => Loop.DrawInterface();
        // C# % keeps the sign of the dividend, so the double modulo wraps any counter into 0..5:
        // -1 gives ((-1 % 6) + 6) % 6 = 5, and 13 gives (1 + 6) % 6 = 1.
        Memory.MarkerCounter = ((markerCounter % 6) + 6) % 6;
        var savedScript = Memory.Read(0x49f2) & 0xff; // vb8e:8484 walked by 8497
        // Block 25..27 with a zero byte at 0x49e6 selects InterfaceState 3. Anything else selects
        // 4. Enter applies the same test. A menu area also gets no redraw at the end.
        var menuArea = savedScript is >= 25 and <= 27 && Memory.Read(0x49e6) == 0;
        Memory.InterfaceState = (byte)(menuArea ? 3 : 4);
        Vm.EntryInterfaceDue += PairDraw;
        Vm.ArmEntryDraw();
        // The finally always unhooks PairDraw, even if the run throws, so a later run on the same
        // VM never paints this entry's interface.
        try { EntryRun = Vm.RunLoadedGame(100000); }
        finally { Vm.EntryInterfaceDue -= PairDraw; }
        // This must be read before it is cleared below, because the redraw test after it depends
        // on the value the run left.
        var drew = Vm.EntryDrawArmed; // the VM clears entry 28's arm, the type-1 backstop must see it
        Vm.EntryDrawArmed = false;
        // A block that returns before the backdrop runs (overland testing opens this way)
        // has outstanding paints the gameplay restore must not erase (pass 2).
        if (!menuArea && drew) Loop.DrawInterface();
        FinishEntry(follow: false, redraw: !menuArea);
    }

    /// <summary>Start a game the way the preprogrammed test does: the first block is loaded (a live
    /// script's commands keep no pad, s7:8947-8976), the instruction pointer is left at the entry
    /// vector, and the interface runs the script itself (BaseCommandRead).</summary>
    public static PorGame Enter(IGameContent content, PorViewArt art, int script, int x, int y, int facing,
                                PorPlayer player, uint seed, Action<PorGame>? started = null)
    {
        var disk = content.ScriptDisk(script)
            ?? throw new ArgumentException($"no ECL block {script} in {content.Origin}");
        var game = new PorGame(content, art, player, seed);
        player.Qol?.Reset(); // vb8e:7232, the fresh-party OnCharacterCreation
        game.Memory.Disk = (byte)disk;
        game.Memory.Position.X = (byte)x;
        game.Memory.Position.Y = (byte)y;
        game.Memory.Position.Facing = (byte)facing;
        // TestGame's direct entries share the startup condition; SetMap purely later.
        game.Memory.InterfaceState = (byte)(script is >= 25 and <= 27
            && game.Memory.Read(0x49e6) == 0 ? 3 : 4); // savegame-name edit, vb8e:2341
        game.Vm.LoadScript(script, disk);
        started?.Invoke(game); // the loop must read the file the moment the map opens
        // GameDlg runs entry 0 after drawing the textbox, print window and screen; a saved
        // area running its own entry vector does not.
        game.EntryRun = game.Vm.RunVector(4, 100000);
        // CommandRead runs after the entry vector, so the block's commands start with the
        // interface already set.
        game.Vm.CommandRead();
        game.FinishEntry(follow: false);
        return game;
    }

    /// <summary>A new game run from the interface: entry 0 of ENT0.ECL (s7:PoolShell:4024-4027),
    /// reached through PoolShell's post-menu sequence (s7:3806). Nothing loads before it runs, so
    /// the character creation it opens finds an empty party; the entry sets the coordinate and
    /// block itself and follows them (countE6).</summary>
    public static PorGame NewGame(IGameContent content, PorViewArt art, EclParty party,
                                  PorPlayer player, uint seed)
    {
        var game = new PorGame(content, art, player, seed);
        player.Qol?.Reset(); // vb8e:7232, the fresh-party OnCharacterCreation
        NewGameState(content, game.Memory, party);
        return game;
    }

    /// <summary>The original's total reset: new party, new game coordinate and block, the
    /// wall-set state of an area nothing has entered.</summary>
    static void NewGameState(IGameContent content, EclMemory m, EclParty party)
    {
        m.Party = party;
        // The word at 0x6e3e follows the party size. SaveAtPartyMenu and RunNewGameEntry rewrite
        // it whenever the party is replaced.
        m.Write(0x6e3e, (ushort)party.Members.Count); // savecnt (vb8e:1256) = party size, vb8e:35e4
        // When the content maps no disk for script 0, the fixed NewGameDisk (3) is used.
        m.Disk = (byte)(content.ScriptDisk(NewGameScript) ?? NewGameDisk);
        m.Position.X = (byte)NewGameX;
        m.Position.Y = (byte)NewGameY;
        m.Position.Facing = (byte)NewGameFacing;
        m.Write(0x49ff, 3); // the count the meta-data build writes to this same address (vb8e:2200)
    }

    /// <summary>An unstarted game kit as an original one: new game state, wall-set slots at
    /// -1, and the script-7 menu save of the 123-byte layout (which embeds the 512-byte party
    /// template at its tail). The original derived nothing from the kit, so the result carries
    /// no engine metadata and its block list comes from CombatSim's kit table: the Curse
    /// Reviewed PORKIT.SAV dump is 670 bytes with the same bytes through 222
    /// (REVIEWED-SOLUTIONS.md).</summary>
    public static EngineSaveDocument UnstartedSave(IGameContent content, EclParty party, char letter)
    {
        var m = new EclMemory(null, content.VmProfile);
        NewGameState(content, m, party);
        // The cache is written after NewGameState, so its slots overwrite whatever the fresh
        // memory held there.
        new WallSetCache().WriteTo(m); // an unstarted area found every slot at -1
        return MenuSave(content, m, party, letter);
    }

    /// <summary>The script-7 menu save of the running game at the party's position, restoring
    /// every byte of the original file (ECLSAVE1.c; PoolShell runs SaveGameFile:3864 with
    /// savecnt=7 before the menu where the StopInProgram at BaseSaveGameScreen:2331 is the
    /// stop).</summary>
    public EngineSaveDocument SaveAtPartyMenu(EclParty party, char letter)
    {
        Memory.Party = party;
        Memory.Write(0x6e3e, (ushort)party.Members.Count);
        return MenuSave(Content, Memory, party, letter);
    }

    static EngineSaveDocument MenuSave(IGameContent content, EclMemory m, EclParty party,
                                       char letter)
    {
        return PorEngineSave.FromOriginal(
            PorSaveGame.Build(m, party.Members.Count, letter, 0), party,
            PorEngineSave.Identity(content), content.LoadBlock, content.VmProfile);
    }

    /// <summary>The startup tail after a new game handed over its interface: the block the entry
    /// just wrote is loaded and run, the way ent0:StartGame does with syswords 1 3 (s7:4024-4027),
    /// and followed while it runs.</summary>
    /// <summary>PoolShell's post-menu sequence (s7:3806-3810) then ent0. syswords 0 15
    /// re-enters 7108 while nothing changed the coordinate, counting 0.4s out of a range
    /// (s7:BaseSleep:5306-5318) unless a key waits; 7113 decrements and the test falls through
    /// to screen.dlg:5. The block rastered by the new-game entry is then the one on
    /// screen (PrintLoadedInterface:5125-5130, block 13 done 106-281), loaded with the
    /// flags cleared. The unlit switch (disk 3 / block 1) was found and named not adjacent.</summary>
    public void RunNewGameEntry(EclParty? party = null)
    {
        if (party is not null)
        {
            // The create screen may hand over a different party than the startup built.
            Memory.Party = party;
            Memory.Write(0x6e3e, (ushort)party.Members.Count); // savecnt rebuilt (vb8e:7223-7242)
        }

        // The low byte of the word at 0x49f2 is the block the new-game entry wrote. The disk comes
        // from Memory.Disk, which NewGameState set.
        Vm.LoadScript(Memory.Read(0x49f2) & 0xff, Memory.Disk); // ent0:16 (vb8e:4079) loads CurrentDisk/CurrentBlock
        Memory.InterfaceState = 4; // SetInterface at 7232
        EntryRun = Vm.RunVector(4, 100000);
        Vm.CommandRead();
        FinishEntry(follow: false);
    }

    /// <summary>Restore a save, laying the named wall sets back onto the engine memory first so
    /// the move routines know each border's pictured colour (PickWallColorSet,
    /// s7:3635-3682). The map is supplied from an area save.</summary>
    public static PorGame Restore(IGameContent content, PorViewArt art, PorPlayer player,
                                  uint seed, Action<EclVm> setState, AreaMap? map, EclParty? party = null)
    {
        var game = new PorGame(content, art, player, seed);
        game.Memory.Party = party;
        // The caller's state is applied before the map, so a state that sets its own map is
        // overridden when one is passed. A null map leaves the loop as constructed.
        setState(game.Vm);
        if (map is not null) game.Loop.SetMap(map);
        return game;
    }

    void FinishEntry(bool follow, bool redraw = true)
    {
        if (follow && Vm.ScriptChanged)
            // vb8e BaseCommandRead's continuation: ReadMap+RecalcBlockVars, LoadSheets (plus
            // SetATex per a pending slot-0 change), ClearMonsters, then entry 0 again.
            EntryRun = Vm.FollowScriptChanges(100000, 32);
        // AreaLoop.Update settles walking travel; entry path does not pass through Update.
        if (Loop.Map is { } entryMap && (!ReferenceEquals(entryMap, _loadBuffer)
                                         || AreaLoop.Draws3D(Memory)))
        {
            entryMap.Bounded = Content.NoWrapOffMap(Vm.CurrentScript);
            var pos = Memory.Position;
            // Entry never passes through AreaLoop.Update, so WallAhead is taken straight from the
            // map at the current square and facing. Otherwise the first move would test a stale
            // wall.
            pos.WallAhead = (byte)entryMap.Wall(pos.X, pos.Y, pos.Facing);
        }
        if (redraw) Loop.Redraw();
    }

    /// <summary>The camp backdrop (s7:4086-4129, the campsite only in the area) over the
    /// per-handler background palette offset, exactly as the loop draws it.</summary>
    public Backdrop Backdrop()
    {
        var bd = BackdropRule.For(Memory, Art.Program.SkyColours, Loop.EventHere());
        var palBase = Art.BackdropBase;
        // A pen with a backdrop offset is moved to base plus offset, cast to a byte: base 16 and
        // offset 2 give pen 18. Pens without an offset pass through unchanged.
        byte P(byte p) => palBase is { } b && PorAmigaArt.BackdropPen(p) is { } off ? (byte)(b + off) : p;
        // Without a palette base the rule's backdrop is returned as it stands.
        return palBase is { } ? new(P(bd.Sky), P(bd.Horizon1), P(bd.Horizon2), P(bd.Ground)) : bd;
    }

    /// <summary>A 3D view frame (s7:3039-3329), drawn by the game's draw engine.</summary>
    public void DrawView(IndexedFrame f, int x, int y, bool areaMap)
    {
        // With no map the frame is left untouched, so RenderView returns a blank frame.
        if (Loop.Map is not { } m) return;
        var pos = Memory.Position;
        if (areaMap)
            ViewRaster.DrawAreaMap(f, x, y,
                View3D.ComposeAreaMap(m, pos.X, pos.Y, pos.Facing, Art.Symbols.Bases[4]), Art.Symbols);
        else ViewRaster.Draw3D(f, x, y, Backdrop(),
            View3D.Compose(m, pos.X, pos.Y, pos.Facing, Art.Layout, Art.Walls), Art.Symbols);
    }

    /// <summary>The current view frame alone; no disk or window state changes.</summary>
    public IndexedFrame RenderView(bool areaMap)
    {
        // The frame is always 88 by 88 and drawn at its origin.
        var vf = new IndexedFrame(88, 88);
        DrawView(vf, 0, 0, areaMap);
        return vf;
    }

    /// <summary>Forwards to the host the VM is currently given; the game applies qol sections
    /// and player options after the VM exists, so the pass-throughs are bound late.</summary>
    sealed class ForwardingHost : IEclHost
    {
        /// <summary>
        /// Target must be set before the VM calls through. Until then every forward dereferences
        /// null.
        /// </summary>
        public IEclHost Target { get; set; } = null!;
        public void Print(string text, bool clearFirst) => Target.Print(text, clearFirst);
        public void PrintReturn() => Target.PrintReturn();
        public void ClearBox() => Target.ClearBox();
        public void Delay() => Target.Delay();
        public ushort VerticalMenu(string prompt, IReadOnlyList<string> choices) => Target.VerticalMenu(prompt, choices);
        public ushort HorizontalMenu(IReadOnlyList<string> choices) => Target.HorizontalMenu(choices);
        public int InputNumber() => Target.InputNumber();
        public string InputString() => Target.InputString();
        public void Who(string prompt) => Target.Who(prompt);
        public ushort Parley(ushort haughty, ushort sly, ushort nice, ushort meek, ushort abusive)
            => Target.Parley(haughty, sly, nice, meek, abusive);
        public ushort? EncounterMenu(EclEncounterMenu menu) => Target.EncounterMenu(menu);
        public void LoadCharacter(ushort index) => Target.LoadCharacter(index);
        public void LoadMonster(ushort monster, ushort count, ushort picture) => Target.LoadMonster(monster, count, picture);
        public void SetupMonster(ushort monster, ushort distance, ushort picture) => Target.SetupMonster(monster, distance, picture);
        public void Approach() => Target.Approach();
        public void ClearMonsters() => Target.ClearMonsters();
        public ushort PartyStrength() => Target.PartyStrength();
        public EclPartyCheck CheckParty(ushort field, ushort effect) => Target.CheckParty(field, effect);
        public void Combat() => Target.Combat();
        public void Treasure(IReadOnlyList<ushort> values) => Target.Treasure(values);
        public void Rob(ushort wholeParty, ushort moneyPercent, ushort itemChance)
            => Target.Rob(wholeParty, moneyPercent, itemChance);
        public void Damage(ushort attack, ushort dice, ushort sides, ushort bonus, ushort extra)
            => Target.Damage(attack, dice, sides, bonus, extra);
        public void SpriteOff() => Target.SpriteOff();
        public bool FindItem(ushort item) => Target.FindItem(item);
        public void AddNpc(ushort monster, ushort morale) => Target.AddNpc(monster, morale);
        public (ushort Problem, ushort Spell)? Spell(ushort spell) => Target.Spell(spell);
        public void Picture(ushort picture) => Target.Picture(picture);
        public void LoadMap(int map) => Target.LoadMap(map);
        public void LoadOutdoorPicture() => Target.LoadOutdoorPicture();
        public void LoadWallSet(int slot, int? set) => Target.LoadWallSet(slot, set);
        public void Clock(ushort minutes) => Target.Clock(minutes);
        public void Call(ushort routine) => Target.Call(routine);
        public void Program(ushort program) => Target.Program(program);
        public bool ProgramCamp() => Target.ProgramCamp();
        public void OverlandRecovery(OverlandRecoveryTables tables, bool animated, Func<ushort, ushort> random)
            => Target.OverlandRecovery(tables, animated, random);
        public void Protect(ushort address) => Target.Protect(address);
        public ushort Random(ushort range) => Target.Random(range);
        public void ScriptChanging(ushort script) => Target.ScriptChanging(script);
        public int? PickCharacter(string prompt) => Target.PickCharacter(prompt);
        public EclCharacter CreateNpc(ushort monster) => Target.CreateNpc(monster);

        // SlowDoorOpen's live frames go straight to the presenter: nothing is queued while
        // the command runs, and nothing may be queued or the queued animation would mask them.
        public void DrawGlyphs(ushort address, IReadOnlyList<byte> glyphs) => Target.DrawGlyphs(address, glyphs);
        public void DamageReport(EclDamageReport report) => Target.DamageReport(report);
        public void DamageApplied(EclCharacter target) => Target.DamageApplied(target);
        public void DamageEnd(bool partyKilled) => Target.DamageEnd(partyKilled);
        public void TextHome() => Target.TextHome();
    }
}
