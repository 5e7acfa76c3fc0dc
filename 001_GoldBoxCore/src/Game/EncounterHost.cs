using GoldBox.Core.Ecl;
using GoldBox.Core.Explore;
using Overland = GoldBox.Core.Explore.Overland;

namespace GoldBox.Core.Game;

/// <summary>
/// A host that adds the engine's monster-encounter instructions (setting monsters up,
/// loading and fighting them, parley, treasure and pictures) to another host, which
/// handles everything else. Monster records, item lists and portrait bytes come from
/// the encounter data.
/// </summary>
public sealed class EncounterHost(EclMemory memory, IEclHost inner,
    IEncounterUi ui, ICombatRunner combat, IEncounterData? data = null) : IEclHost
{
    /// <summary>Distance ahead when the encounter was requested (number of steps).</summary>
    public const ushort RequestedDistance = 28096;
    /// <summary>The distance the encounter runs at.</summary>
    public const ushort Distance = 28097;
    /// <summary>The encounter search mode.</summary>
    public const ushort SearchMode = 28106;
    /// <summary>The head picture shown with the encounter picture (255 = none).</summary>
    public const ushort HeadPicture = 28129;
    /// <summary>The place is a temple.</summary>
    public const ushort TempleFlag = 28130;
    /// <summary>The place is a shop.</summary>
    public const ushort ShopFlag = 28268;
    /// <summary>Zero outdoors, non-zero in dungeons.</summary>
    public const ushort OutdoorsFlag = 18918;
    /// <summary>
    /// Cleared to zero at the start of every fight.
    /// </summary>
    public const ushort AttackedAllies = 28211;
    /// <summary>
    /// Capped at 100 at the start of every fight; its value plus 128 becomes the NPC byte of
    /// friendly members who sit the fight out.
    /// </summary>
    public const ushort MoraleThreshold = 28102;

    /// <summary><c>CALL $C01E</c> (CALL 49182): step one square in the facing direction.</summary>
    public const ushort CallStepForward = 0xC01E;

    // The combat driver's CALLs: set a duel up against a mirror image (CALL 32768) or
    // without one (CALL 32769).
    public const ushort CallMirrorDuel = 0x8000;
    public const ushort CallSoloFight = 0x8001;
    /// <summary>
    /// CALL $2C90 refreshes the event byte of the party's square and takes down a raised picture or
    /// sprite once files have loaded. It is then always passed on to the inner host.
    /// </summary>
    public const ushort CallRedraw = 0x2C90;
    /// <summary><c>CALL $C018</c>: set the wall type ahead of the party.</summary>
    public const ushort CallWallAhead = 0xC018;
    /// <summary>
    /// Shared with the combat runner; holds the monsters, the treasure and what is on screen
    /// between instructions.
    /// </summary>
    public EncounterState State { get; } = new();

    /// <summary>
    /// Combat icon loaded into the current icon slot for the mirror-duel copy.
    /// </summary>
    public const byte MirrorIcon = 11;

    /// <summary>The current map block id passed to the view and wall tests; -1 until set.</summary>
    public Func<int> CurrentBlock { get; set; } = () => -1;

    /// <summary>Combat diagnostics: gaps in the original disk data this reconstruction
    /// doesn't carry (missing monster records, item lists), so the reference game's
    /// treatment (e.g. a <c>LOADMON</c> with no record quits) shows in the report instead
    /// of passing silently.</summary>
    public List<string> Diagnostics { get; } = [];

    /// <summary>NPCs who shared the treasure, in party order (the fight's
    /// <c>NotParty</c>: non-NPCs, NPCs beyond the sharers, and NPCs the fight
    /// changed); the shell's audio phase narrates them before the
    /// "<b>should take a share!</b>" line.</summary>
    public List<EclCharacter> NpcsTakingShare { get; private set; } = [];

    public EclMemory Memory { get; } = memory;
    public IEclHost Inner { get; } = inner;
    public IEncounterUi Ui { get; } = ui;
    public ICombatRunner CombatRunner { get; } = combat;
    public IEncounterData? Data { get; set; } = data;

    /// <summary>The wall geometry ahead of the party (area map loaded by the driver);
    /// null outdoors, where the view ahead is open.</summary>
    public IWallMap? Map { get; set; }

    private bool Outdoors => Memory.Read(OutdoorsFlag) == 0;

    /// <inheritdoc cref="EncounterRules.ViewDistance"/>
    public int ViewDistance()
    {
        var position = Memory.Position;
        // Outdoors the view is always 2 squares, and the running distance is also set to 2, so
        // callers that compare against it afterwards see 2.
        if (Outdoors)
        {
            Memory.Write(Distance, 2);
            return 2;
        }
        return EncounterRules.ViewDistance(Map, outdoors: false, position.X, position.Y,
            position.Facing, CurrentBlock());
    }

    /// <summary>
    /// The requested distance is kept as given, but the running distance is clamped to the view:
    /// requested 5 with a view of 3 runs at 3. Sprite and picture keep only their low byte.
    /// </summary>
    private void StartEncounter(ushort sprite, ushort distance, ushort picture)
    {
        State.Sprite = (byte)sprite;
        Memory.Write(RequestedDistance, distance);
        State.Picture = (byte)picture;
        var view = ViewDistance();
        Memory.Write(Distance, (ushort)Math.Min(distance, view));
        Draw();
    }

    /// <summary>
    /// Raises the monster sprite at a distance, or the close-up when the monster is adjacent. Which
    /// one depends on whether the close-up was already up when the draw began.
    /// </summary>
    private void Draw()
    {
        var engine = Memory;
        var distance = engine.Read(Distance);
        var closeUp = engine.CloseUpUp;
        if (!closeUp)
        {
            if (engine.EncounterSpriteUp)
            {
                Overland.Redrawn(engine);
            }
            else
            {
                if (engine.AreaMapShown)
                {
                    // The mini-map is a different display page; switching back must
                    // redraw the portrait with the sprite.
                    engine.AreaMapShown = false;
                    Overland.Redrawn(engine);
                }
                // The sprite is recorded only the first time it comes up. SpriteShown tells
                // Picture, SpriteOff and CALL $2C90 that there is something to take down.
                engine.EncounterSpriteUp = true;
                engine.EncounterSprite = State.Sprite;
                State.SpriteShown = true;
            }
        }
        var picture = engine.Read(HeadPicture);
        // In the encounter menu the close-up shows only when monster pictures are on.
        if (closeUp && picture == engine.CloseUpHead
            || (distance == 0 && engine.ViewMode == 1
                && (!State.InEncounterMenu || CampSettings.MonsterPictures(engine))))
        {
            // Once raised, the close-up stays up: later draws with the same head picture take this
            // branch whatever the distance.
            engine.CloseUpHead = (byte)picture;
            engine.PictureShown = true;
            if (picture != 0xFF)
            {
                // 255 means no head picture, so in that case the armed flag is left as it was.
                engine.PictureArmed = false;
            }
            engine.CloseUpUp = true;
            Ui.ShowEncounter(State.Sprite, State.Picture, 0);
            return;
        }
        // A close-up already up with a different head picture draws nothing here.
        if (!closeUp)
        {
            Ui.ShowEncounterSprite(engine.EncounterSprite, State.Picture, distance);
        }
    }

    private void CloseIn()
    {
        // Callers keep the distance above zero; at zero the cast wraps it to 65535.
        Memory.Write(Distance, (ushort)(Memory.Read(Distance) - 1));
        Draw();
    }

    public void SetupMonster(ushort monster, ushort distance, ushort picture)
        => StartEncounter(monster, distance, picture);

    public void Approach()
    {
        if (Memory.Read(Distance) > 0)
        {
            CloseIn();
        }
    }

    public void ClearMonsters() => State.Clear();

    /// <summary>The difficulty read lazily at load time;
    /// API callers set it before testing a disk's encounters.</summary>
    public Func<DifficultyLevel?>? Difficulty { get; set; }

    /// <summary>
    /// Loads count copies of one record, up to 63 monsters in all. A count of 0 loads one, and only
    /// the low byte of count is used. For example, count 5 with 60 already loaded adds 3. All
    /// copies share one icon slot.
    /// </summary>
    public void LoadMonster(ushort monster, ushort count, ushort picture)
    {
        // At the cap the icon is not loaded and the slot does not advance.
        if (State.MonsterCount >= 63)
        {
            return;
        }
        var record = LoadMonsterRecord((byte)monster);
        // Scaling happens before copying, so every copy gets the scaled values.
        if (Difficulty?.Invoke() is { } level)
        {
            DifficultyRules.ScaleMonster(record, level, DifficultyRecord.Por);
        }
        var size = (byte)count > 0 ? (byte)count : 1;
        Ui.LoadCombatIcon((byte)picture, State.IconSlot);
        Append(record);
        // The first copy was appended above; each further one gets its own cloned item and effect
        // arrays.
        for (var i = 2; i <= size && State.MonsterCount < 63; i++)
        {
            var copy = new EclCharacter(record.Record, 285, null);
            copy.Items.AddRange(record.Items.Select(i => (byte[])i.Clone()));
            copy.Effects.AddRange(record.Effects.Select(e => (byte[])e.Clone()));
            Append(copy);
        }
        // Advanced once per load, so the next LOADMON uses the next icon and turn-order group.
        State.IconSlot++;
        State.MonstersLoaded = true;
    }

    /// <summary>
    /// Monsters join the party list as well, so combat sees them alongside the characters. With no
    /// party they are only in State.
    /// </summary>
    private void Append(EclCharacter character)
    {
        // combat's turn queue sorts by the icon order set at load time
        character[CreatureField.IconOrder] = (byte)State.IconSlot;
        State.Monsters.Add(character);
        Memory.Party?.Members.Add(character);
        State.MonsterCount++;
    }

    /// <summary>
    /// A missing record still yields a character, built from a null record, after a diagnostic is
    /// added.
    /// </summary>
    private EclCharacter LoadMonsterRecord(byte id)
    {
        var monster = Data?.Monster(Memory.Disk, id);
        if (monster == null)
        {
            Diagnostics.Add($"LOADMON: no monster {id} for disk {Memory.Disk} (the game quits to DOS)");
        }
        var character = new EclCharacter(monster?.Record, 285, null);
        // The icon size class depends on race; icon colours 1-3 and 5-6 are random,
        // colour 4 is fixed at 196.
        switch (character[CreatureField.Race])
        {
            // Races outside 1-7 keep the loaded icon size.
            case 1 or 3 or 5:
                character[CreatureField.IconSize] = 1;
                break;
            case 2 or 4 or 6 or 7:
                character[CreatureField.IconSize] = 2;
                break;
        }
        // Random(6) + 1 gives 1..6 for each random colour slot.
        for (var i = 1; i <= 3; i++)
        {
            character[CreatureField.IconColours + (i - 1)] =
                EncounterRules.IconColour(Random(6) + 1);
        }
        character[CreatureField.IconColours + 3] = 196;
        for (var i = 5; i <= 6; i++)
        {
            character[CreatureField.IconColours + (i - 1)] =
                EncounterRules.IconColour(Random(6) + 1);
        }
        // Cloned, so changes made during combat stay out of the data's arrays.
        if (monster != null)
        {
            character.Effects.AddRange(monster.Effects.Select(e => (byte[])e.Clone()));
            character.Items.AddRange(monster.Items.Select(i => (byte[])i.Clone()));
        }
        return character;
    }

    /// <summary>
    /// Returns the reaction's result code, or null when a choice neither ends nor repeats the menu.
    /// Both flags are reset in finally, even when the UI throws.
    /// </summary>
    public ushort? EncounterMenu(EclEncounterMenu menu)
    {
        State.InEncounterMenu = true;
        Memory.TypesText = true; // fight_process_reactions plays ask_question's keys
        try
        {
            // Party speed is taken once, before the loop, from the members present at the start.
            var (min, max) = EncounterRules.PartySpeed(Memory.Party?.Members ?? []);
            StartEncounter(menu.Monster, menu.Distance, menu.Picture);
            var move1 = (byte)menu.Move1;
            var move2 = (byte)menu.Move2;
            while (true)
            {
                var distance = Memory.Read(Distance);
                var kind = EncounterRules.MenuKind(distance, Outdoors);
                var text = EncounterRules.PickText(menu.DistanceTexts, distance);
                var choice = EncounterRules.Choice(Ui.ChooseEncounterAction(kind, text, distance), kind);
                // The reaction byte is looked up by the mapped choice, so Reactions needs an entry
                // for every choice value.
                var step = EncounterRules.Resolve(
                    (byte)menu.Reactions[(int)choice], choice, distance, min, max, move1, move2);
                // Closing in comes before the message, so the message shows over the redrawn
                // distance.
                if (step.Approach)
                {
                    CloseIn();
                }
                if (step.Message is { } message)
                {
                    Ui.ShowEncounterMessage(message);
                }
                if (step.Result is { } result)
                {
                    return (ushort)result;          // fight_process_reactions result codes
                }
                if (!step.Repeat)
                {
                    return null;
                }
            }
        }
        finally
        {
            State.InEncounterMenu = false;
            Memory.TypesText = false;
        }
    }

    public ushort Parley(ushort haughty, ushort sly, ushort nice, ushort meek, ushort abusive)
    {
        var arguments = new[] { haughty, sly, nice, meek, abusive };
        var attitude = Ui.ChooseParleyAttitude();
        // Out-of-range answers fall to the ends: 7 picks abusive and -1 picks haughty. Only the
        // low byte of the argument is returned.
        return (byte)arguments[Math.Clamp(attitude, 0, 4)];
    }

    public void Combat()
    {
        // With no monsters and no duel, a shop flag of exactly 1 wins over the temple flag. Either
        // flag is cleared before its screen runs.
        if (!State.MonstersLoaded && !State.Duel)
        {
            // no monsters loaded: go to the shop or temple screen when its flag is set,
            // clearing the flag
            if (Memory.Read(ShopFlag) == 1)
            {
                Memory.Write(ShopFlag, 0);
                CombatRunner.Shop(State);
            }
            else if (Memory.Read(TempleFlag) == 1)
            {
                Memory.Write(TempleFlag, 0);
                CombatRunner.Temple(State);
            }
            else
            {
                AfterCombatStep();
            }
        }
        else
        {
            // an encounter farther away than the view is brought within it
            var inRange = ViewDistance();
            if (inRange < Memory.Read(Distance))
            {
                Memory.Write(Distance, (ushort)inRange);
            }
            // Setup runs before the fight is built, so the builder sees this fight's NotParty
            // list.
            StartFight();
            if (FightBuilder?.Invoke(State) is { } fight)
            {
                CombatRunner.Fight(State, fight);
            }
            else
            {
                CombatRunner.Fight(State);
            }
            AfterCombatStep();
            // Cleared only after AfterCombatStep, which reads it to loot even after a defeat in a
            // duel.
            State.Duel = false;
        }
        // Only bit 0 of the search mode survives a fight.
        Memory.Write(SearchMode, (ushort)(Memory.Read(SearchMode) & 1));
        State.SpriteShown = false;
        Memory.ClearEncounterDraw();
        Memory.PictureShown = false;
        // 4 when the view mode is 1, otherwise 3.
        Memory.InterfaceState = (byte)(Memory.ViewMode == 1 ? 4 : 3);
        // after the fight the interface is repainted: by the shell's redraw when one is
        // set, otherwise by the overland redraw
        if (InterfaceRedraw is { } redraw)
        {
            redraw();
        }
        else
        {
            Overland.Redrawn(Memory);
        }
    }

    /// <summary>The driver's interface repaint at the end of combat.</summary>
    public Action? InterfaceRedraw { get; set; }

    /// <summary>The combat escape test and character validity, wired per fight by the
    /// shell so neither is a fixed answer.</summary>
    public Func<EncounterState, Fight?>? FightBuilder { get; set; }

    private void StartFight() => StartFight(Memory, State);

    /// <summary>Per-fight combat setup: clear attacked-allies, cap the morale threshold
    /// at 100, reset the per-turn throw tracker, and mark the NPCs outside the permitted
    /// party size.</summary>
    internal static void StartFight(EclMemory Memory, EncounterState State)
    {
        Memory.Write(AttackedAllies, 0);
        if (Memory.Read(MoraleThreshold) > 100)
        {
            Memory.Write(MoraleThreshold, 100);
        }
        State.LastThrownItem = null;
        State.NotParty.Clear();
        var party = Memory.Party?.Members ?? [];
        // Members past the first allowed count sit out: with 6 allowed and 8 members, the last two
        // go into NotParty.
        var allowed = Memory.Read(EclPartyRules.PartySizeCell);
        for (var i = 0; i < party.Count; i++)
        {
            var member = party[i];
            if (i + 1 > allowed)
            {
                State.NotParty.Add(member);
            }
            // Only the low seven bits count; a portrait of 0 or above 102 gets the new byte.
            var portrait = member[CombatRules.Npc] & 0x7F;
            if (member[CombatRules.Hostile] == 0 && State.NotParty.Contains(member)
                && (portrait == 0 || portrait > 102))
            {
                // The cap above keeps this within a byte: a threshold of 100 gives 228.
                member[CombatRules.Npc] = (byte)(Memory.Read(MoraleThreshold) + 128);
            }
        }
    }

    /// <summary>Called after a defeat settles the party's fate (retreat latch, or an
    /// enemy that forbids fleeing); the shell loads the RIP's outcome and runs the halt.</summary>
    public Action? PartyDefeated { get; set; }

    /// <summary>The running ECL program (set by the driver) so the defeat halt fires.</summary>
    public EclVm? Vm { get; set; }

    /// <summary>
    /// Loot runs on a win and on any duel; PartyDestroyed runs only on a defeat outside a duel.
    /// Finish follows either one.
    /// </summary>
    private void AfterCombatStep()
    {
        var afterCombat = new AfterCombat(Memory, State, n => Random(n), Diagnostics);
        var outcome = afterCombat.Run();
        if (!outcome.PartyDefeated || State.Duel)
        {
            // Computed before Loot so the shell can narrate the sharers.
            NpcsTakingShare = FightRules.NpcTreasureShare(
                Memory.Party?.Members ?? [], State.Money);
            CombatRunner.Loot(State, outcome);
        }
        else
        {
            CombatRunner.PartyDestroyed(State);
        }
        afterCombat.Finish(outcome);
        if (Vm != null)
        {
            // Set after every fight, so a win clears a stop left by an earlier defeat.
            Vm.ExternalStop = outcome.PartyDefeated;
        }
        if (outcome.PartyDefeated)
        {
            // Runs last, after the halt flag is set on the VM.
            PartyDefeated?.Invoke();
        }
    }

    public void Call(ushort routine)
    {
        // Only CALL $2C90 and unknown routines reach the inner host; the others are handled here
        // alone.
        switch (routine)
        {
            case CallStepForward:
                StepForward();
                break;
            case CallWallAhead:
                // The wall ahead is recomputed only when the view mode is 1.
                if (Memory.ViewMode == 1 && Map == null)
                {
                    Diagnostics.Add(
                        "CALL $C018: no map; wall ahead left as it is");
                }
                else if (Memory.ViewMode == 1)
                {
                    var pos = Memory.Position;
                    pos.WallAhead = (byte)EncounterRules.WallAt(
                        Map, (sbyte)pos.X, (sbyte)pos.Y, pos.Facing, CurrentBlock());
                }
                return;
            case CallMirrorDuel:
                SetUpDuel(mirror: true);
                break;
            case CallSoloFight:
                SetUpDuel(mirror: false);
                break;
            case CallRedraw:
                // Refreshed on every redraw call, even when nothing is redrawn.
                Memory.Position.EventByte = EventByteHere();
                if (Memory.FilesLoadedSinceSwitch
                    && (Memory.PictureShown || State.SpriteShown
                        || Memory.ViewRedrawFlags != ViewRedraw.None))
                {
                    if (Memory.PictureShown || State.SpriteShown)
                    {
                        // a picture or sprite on screen is taken down first
                        Ui.RestoreView();
                    }
                    Memory.PictureShown = false;
                    State.SpriteShown = false;
                    Memory.ViewRedrawFlags = ViewRedraw.None;
                    Overland.Redrawn(Memory);
                    Ui.ViewRedrawn();
                }
                Inner.Call(routine);
                break;
            default:
                Inner.Call(routine);
                break;
        }
    }

    /// <summary>
    /// Moves one square on the 16x16 map, wrapping at the edges. For example, x 15 facing east (2)
    /// becomes 0, and y 0 facing north (0) becomes 15. Any other facing leaves the position
    /// unchanged.
    /// </summary>
    private void StepForward()
    {
        var pos = Memory.Position;
        var x = (sbyte)pos.X;
        var y = (sbyte)pos.Y;
        switch (pos.Facing)
        {
            case 0:
                y = (sbyte)(y > 0 ? y - 1 : 15);
                break;
            case 2:
                x = (sbyte)(x < 15 ? x + 1 : 0);
                break;
            case 4:
                y = (sbyte)(y < 15 ? y + 1 : 0);
                break;
            case 6:
                x = (sbyte)(x > 0 ? x - 1 : 15);
                break;
        }
        pos.X = (byte)x;
        pos.Y = (byte)y;
        // The event byte and the wall ahead are recomputed for the new square.
        pos.EventByte = EventAt(x, y);
        pos.WallAhead = (byte)EncounterRules.WallAt(Map, x, y, pos.Facing, CurrentBlock());
    }

    /// <summary>The event byte of the party's square (map plane 3).</summary>
    public byte EventByteHere() => EventAt((sbyte)Memory.Position.X, (sbyte)Memory.Position.Y);

    /// <summary>
    /// The event plane starts at byte 512, so square (3, 2) reads byte 512 + 2*16 + 3 = 547.
    /// </summary>
    private byte EventAt(int x, int y)
        => Map is MapPlanes { Planes.Length: >= 3 * 256 } p
        && x is >= 0 and <= 15 && y is >= 0 and <= 15
            ? p.Planes[2 * 256 + y * 16 + x]
            : (byte)0;   // no third plane or off the map: no event

    private void SetUpDuel(bool mirror)
    {
        // CALL 32768 / 32769: only the current character stays in play; the mirror
        // duel adds a hostile copy of it.
        State.Duel = true;
        Memory.Write(AfterCombat.MirrorDuel, (ushort)(mirror ? 1 : 0));
        var party = Memory.Party;
        var current = party?.Current;
        if (party == null || current == null)
        {
            Diagnostics.Add("CALL duel: no current character");
            return;
        }
        foreach (var member in party.Members)
        {
            // Members are matched by name, so another member with the current character's name
            // also stays in play.
            if (member.Name != current.Name)
            {
                member[CombatRules.InPlay] = 0;
            }
        }
        if (mirror)
        {
            Ui.LoadCombatIcon(MirrorIcon, State.IconSlot);
            // the mirror image is a copy of the current character, marked to fight on
            // its own against the party
            var copy = new EclCharacter(current.Record, 285, null);
            copy.Items.AddRange(current.Items.Select(i => (byte[])i.Clone()));
            copy[CombatRules.InPlay] = 1;
            copy[CombatRules.AutoCombat] = 1;
            copy[CombatRules.Hostile] = 1;
            copy[CombatRules.Npc] = 178;
            copy[CreatureField.IconOrder] = (byte)State.IconSlot;
            party.Members.Add(copy);
        }
    }

    /// <summary>
    /// values needs at least eight entries: seven money amounts, then an item byte.
    /// </summary>
    public void Treasure(IReadOnlyList<ushort> values)
    {
        for (var i = 0; i < 7; i++)
        {
            State.Money[i] = values[i];
        }
        // Below 128 this is an item list id. From 128 to 254 it asks for that many minus 128
        // random items, so 131 gives three. 255 adds none.
        var item = (byte)values[7];
        if (item < 128)
        {
            var list = Data?.ItemList(Memory.Disk, item);
            if (list == null)
            {
                // the game quits to DOS on a treasure list missing from the disk
                Diagnostics.Add($"TREASURE: no item list {item} for disk {Memory.Disk} (the game quits to DOS)");
                // The money is already set when a missing list ends the instruction.
                return;
            }
            foreach (var raw in list)
            {
                // Inserting at the front puts the list's items ahead of existing treasure, in
                // reverse order.
                State.TreasureItems.Insert(0, (byte[])raw.Clone());
            }
        }
        else if (item < 0xFF)
        {
            // the item type generator starts from the stored residue
            var residue = FirstItemTypeResidue;
            // the item make-up is shared by the TreasureMaker, created on first use
            ItemMaker ??= new TreasureMaker(Data?.RandomItemTable);
            // The chain runs in a local, so FirstItemTypeResidue is not updated and every TREASURE
            // starts from the same residue.
            for (var i = 1; i <= item - 128; i++)
            {
                residue = EncounterRules.RandomItemType(n => Random((ushort)n), residue);
                State.TreasureItems.Insert(0, ItemMaker.Make(residue, n => Random((ushort)n)));
            }
        }
    }

    /// <summary>The random-item generator's make-up callback (usually the shared
    /// <see cref="TreasureMaker"/>); null until first needed.</summary>
    public TreasureMaker? ItemMaker { get; set; }

    /// <summary>The item type the random-item generator starts from. Starts 0.</summary>
    public byte FirstItemTypeResidue { get; set; }

    /// <summary>
    /// Picture 255 takes the picture down; any other id raises the close-up with it.
    /// </summary>
    public void Picture(ushort picture)
    {
        var id = (byte)picture;
        if (id != 0xFF)
        {
            // a picture id raises the close-up and shows the picture, with the head
            // picture when one is set
            Memory.CloseUpUp = true;
            Memory.PictureShown = true;
            var head = Memory.Read(HeadPicture);
            if (head != 0xFF)
            {
                // Left armed when there is no head picture (255).
                Memory.PictureArmed = false;
            }
            Ui.ShowPicture(id, head != 0xFF ? (byte?)head : null);
            return;
        }
        // picture 255 reverts to the overland view
        Memory.ClearEncounterDraw();
        // Leaves without redrawing when the previous view mode was 1 or lower and the current one
        // is not 1.
        if (Memory.PreviousViewMode <= 1 && Memory.ViewMode != 1)
        {
            return;
        }
        if (!Memory.PictureShown && !State.SpriteShown)
        {
            return;  // nothing raised this frame; the cityscape still shows the 3D view
        }
        Overland.Redrawn(Memory);
        Ui.RestoreView();
        Memory.PictureShown = false;
        State.SpriteShown = false;
        Memory.PictureArmed = true;   // SHOWPIC 255 re-arms it
    }

    /// <summary>Takes the encounter sprite down and restores the overland view; does
    /// nothing when no sprite is shown.</summary>
    public void SpriteOff()
    {
        if (!State.SpriteShown)
        {
            return;
        }
        Overland.Redrawn(Memory);
        Ui.RestoreView();
        State.SpriteShown = false;
        Memory.PictureShown = false;
    }

    /// <summary>
    /// These instructions pass to the inner host unchanged.
    /// </summary>
    public void Print(string text, bool clearFirst) => Inner.Print(text, clearFirst);
    public void PrintReturn() => Inner.PrintReturn();
    public void ClearBox() => Inner.ClearBox();
    public void Delay() => Inner.Delay();
    public ushort VerticalMenu(string prompt, IReadOnlyList<string> choices) => Inner.VerticalMenu(prompt, choices);
    public ushort HorizontalMenu(IReadOnlyList<string> choices) => Inner.HorizontalMenu(choices);
    public int InputNumber() => Inner.InputNumber();
    public string InputString() => Inner.InputString();
    public void Who(string prompt) => Inner.Who(prompt);
    public void LoadCharacter(ushort index) => Inner.LoadCharacter(index);
    public ushort PartyStrength() => Inner.PartyStrength();
    public EclPartyCheck CheckParty(ushort field, ushort effect) => Inner.CheckParty(field, effect);
    public void Rob(ushort wholeParty, ushort moneyPercent, ushort itemChance)
        => Inner.Rob(wholeParty, moneyPercent, itemChance);

    public void Damage(ushort attack, ushort dice, ushort sides, ushort bonus, ushort extra)
        => Inner.Damage(attack, dice, sides, bonus, extra);

    public bool FindItem(ushort item) => Inner.FindItem(item);
    public void AddNpc(ushort monster, ushort morale) => Inner.AddNpc(monster, morale);
    public (ushort Problem, ushort Spell)? Spell(ushort spell) => Inner.Spell(spell);
    public void LoadMap(int map) => Inner.LoadMap(map);
    public void LoadOutdoorPicture() => Inner.LoadOutdoorPicture();
    public void LoadWallSet(int slot, int? set) => Inner.LoadWallSet(slot, set);
    public void Clock(ushort minutes) => Inner.Clock(minutes);
    public void Program(ushort program) => Inner.Program(program);
    public bool ProgramCamp() => Inner.ProgramCamp();
    public void OverlandRecovery(OverlandRecoveryTables tables, bool animated, Func<ushort, ushort> random)
        => Inner.OverlandRecovery(tables, animated, random);

    public void Protect(ushort address) => Inner.Protect(address);

    public int? PickCharacter(string prompt) => Inner.PickCharacter(prompt);

    public void DrawGlyphs(ushort address, IReadOnlyList<byte> glyphs) => Inner.DrawGlyphs(address, glyphs);

    public void DamageReport(EclDamageReport report) => Inner.DamageReport(report);

    public void DamageApplied(EclCharacter target) => Inner.DamageApplied(target);

    public void DamageEnd(bool partyKilled) => Inner.DamageEnd(partyKilled);

    public void TextHome() => Inner.TextHome();

    public EclCharacter CreateNpc(ushort monster)
    {
        // the NPC starts from the disk monster record with a random byte
        var created = LoadMonsterRecord((byte)monster);
        // Random(256) covers the whole byte range 0..255.
        created[CreatureField.RandomByte] = (byte)Random(256);
        // one of the classes with a level above zero is picked at random; it selects
        // the table group the portrait bytes are read from
        var eligible = new List<int>();
        for (var i = 0; i <= 6; i++)
        {
            // Read as signed, so level bytes of 128 or more do not count as above zero.
            if ((sbyte)created[CreatureField.Levels + i] > 0)
            {
                eligible.Add(i);
            }
        }
        if (eligible.Count == 0)
        {
            // When no class is above zero, class 2 is used.
            eligible.Add(2);
        }
        // Dice gives 1..count, hence the -1 for the list index.
        var clan = eligible[Dice(eligible.Count) - 1];
        var gender = (sbyte)created[CreatureField.Gender];

        var surnameIndex = clan switch
        {
            0 => 2263,
            5 => 2283,
            6 => 2293,
            _ => 2273,
        };
        // For example, clan 0, gender 1 and roll 3 give 2263 + 5 + 3 = 2271. Surname and forename
        // are drawn in this order from one random stream, so swapping them changes both results
        // for the same draws.
        var surname = surnameIndex + 5 * gender + Dice(5);
        SetPortrait(created, 188, surname);
        // then an independent roll into the forename group
        var forename = 2247 + 8 * gender + Dice(8);
        SetPortrait(created, 187, forename);
        return created;
    }

    /// <summary>Draws 1..<paramref name="sides"/> (the TP6 dice builtins' range).</summary>
    private int Dice(int sides) => Random((byte)sides) + 1;

    private void SetPortrait(EclCharacter c, int offset, int dsOffset)
    {
        var b = Data?.NpcPortraitByte(dsOffset);
        if (b is byte source)
        {
            c[offset] = source;
        }
        else
        {
            // the table byte is missing from the data; the record keeps its loaded byte
            Diagnostics.Add($"ADDNPC: no portrait table byte DS:{dsOffset:X4}; record byte {offset:X2} left as loaded");
        }
    }

    /// <summary>
    /// Every draw here, including those passed to AfterCombat and TreasureMaker, comes from the
    /// inner host's random source.
    /// </summary>
    public ushort Random(ushort range) => Inner.Random(range);
    public void ScriptChanging(ushort script) => Inner.ScriptChanging(script);
}
