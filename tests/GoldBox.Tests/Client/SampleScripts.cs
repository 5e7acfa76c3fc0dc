using GoldBox.Core.Ecl;
using GoldBox.Core.Ecl.Profiles;
using GoldBox.Data.Module;
using GoldBox.Data.Module.Por;

namespace GoldBox.Tests.Client;

/// <summary>
/// The sample module's scripts 0 and 25, maps 0 and 1, areas 0 and 25, the overland, monsters 1
/// and 2 and treasure list 1, hand-assembled. Map 0 is a corridor along row 1 from the new-game square
/// (15,1), facing west, to (8,1): each square west of the start holds one play job, and a locked
/// door on the start square's south side leads into a small room whose west square goes out to
/// the overland. Rewrite the files with GOLDBOX_WRITE_SAMPLE=1 set while the tests run.
/// </summary>
internal static class SampleScripts
{
    /// <summary>The start square (the new game's) and the squares of the jobs, west of it.</summary>
    public const int StartX = 15, Row = 1, PrintX = 14, EncounterX = 13, FightX = 12, ShopX = 11,
        TempleX = 10, HallX = 9, EndX = 8, Monster = 1, Undead = 2, Items = 1;

    /// <summary>The room square west of the door that leads out to the overland (script 25), and where the party lands there.</summary>
    public const int GateX = 14, Overland = 25, LandX = 5, LandY = 5;

    /// <summary>Cells the script writes its answers to.</summary>
    public const ushort MenuAnswer = 0x4C00, Answer = 0x4C10, EncounterAnswer = 0x4C40, ParleyAnswer = 0x4C42;

    /// <summary>The event byte under the party, the shop and temple flags, the view flag and the overland square.</summary>
    const ushort EventHere = 0xC04F, ShopFlag = 28268, TempleFlag = 28130, ViewFlag = 0x49E6, LandCellX = 0x49C3, LandCellY = 0x49C4;

    /// <summary>
    /// A small assembler: commands are laid down in order, operands typed by what they are (a
    /// byte, a word, a memory cell, a label or a text), labels patched once the script is laid.
    /// </summary>
    sealed class Asm
    {
        readonly List<byte> _code = [];
        readonly Dictionary<string, int> _labels = [];
        readonly List<(int At, string Label)> _fixups = [];

        public sealed record Cell(ushort Address);
        public sealed record Label(string Name);

        public ushort Address(int offset) => EclProfiles.Por13.OffsetToAddress(offset + EclProfiles.Por13.ScriptPrefix);

        public void Mark(string name) => _labels[name] = _code.Count;

        public Asm Op(byte op, params object[] operands)
        {
            _code.Add(op);
            foreach (var o in operands)
                switch (o)
                {
                    case int n when n is >= 0 and < 256: _code.AddRange([0, (byte)n]); break;
                    case int n: _code.AddRange([2, (byte)n, (byte)(n >> 8)]); break;
                    case Cell c: _code.AddRange([1, (byte)c.Address, (byte)(c.Address >> 8)]); break;
                    case Label l: _code.Add(1); _fixups.Add((_code.Count, l.Name)); _code.AddRange([0, 0]); break;
                    case string s:
                        var packed = EclText.Pack(s);
                        _code.AddRange([0x80, (byte)packed.Length, .. packed]);
                        break;
                    default: throw new ArgumentException($"operand {o}");
                }
            return this;
        }

        /// <summary>The block: the length prefix, then the code with every label patched.</summary>
        public byte[] Block()
        {
            foreach (var (at, name) in _fixups)
            {
                var a = Address(_labels[name]);
                _code[at] = (byte)a;
                _code[at + 1] = (byte)(a >> 8);
            }
            return [(byte)_code.Count, (byte)(_code.Count >> 8), .. _code];
        }
    }

    static Asm.Cell At(ushort a) => new(a);
    static Asm.Label L(string name) => new(name);

    /// <summary>Script 0: the five vectors, then the code they run.</summary>
    public static byte[] Script0()
    {
        var a = new Asm();
        // move, square, pre-camp, camp-interrupt, init
        foreach (var v in new[] { "move", "square", "precamp", "campint", "init" }) a.Op(0, L(v));
        a.Mark("init");
        a.Op(EclOpcodes.LoadFiles, 0, 0, 0);
        a.Op(EclOpcodes.LoadPieces, 1, 255, 255);
        a.Op(EclOpcodes.Exit);
        a.Mark("move");
        a.Mark("precamp");
        a.Mark("campint");
        a.Op(EclOpcodes.Return);
        a.Mark("square");
        a.Op(EclOpcodes.OnGoto, At(EventHere), 9, L("none"), L("print"), L("encounter"), L("fight"), L("shop"),
            L("temple"), L("hall"), L("end"), L("overland"));
        a.Mark("none");
        a.Op(EclOpcodes.Exit);

        a.Mark("print");
        a.Op(EclOpcodes.PrintClr, "WELCOME TO THE SAMPLE HALL.");
        a.Op(EclOpcodes.VMenu, At(MenuAnswer), "WHICH DOOR?", 2, "LEFT", "RIGHT");
        a.Op(EclOpcodes.PrintClr, "WHAT IS THE WORD?");
        a.Op(EclOpcodes.InputStr, 10, At(Answer));
        a.Op(EclOpcodes.PrintClr, "THE OLD MAN NODS AND TELLS TAVERN TALE 2, OF THE HALL, ITS SHOP, " +
            "ITS TEMPLE AND THE HALL OF TRAINING FURTHER WEST, AND OF THE ORC WHO GUARDS THE WAY. " +
            "HE TALKS ON UNTIL THE WINDOW IS FULL AND YOU MUST PRESS A KEY TO READ THE REST OF IT: GO WEST.");
        a.Op(EclOpcodes.Exit);

        a.Mark("encounter");
        a.Op(EclOpcodes.EncMenu, Monster, 0, 1, At(EncounterAnswer), 4, 4, 4, 4, 4,
            "AN ORC BLOCKS THE WAY.", "AN ORC STANDS NEAR.", "AN ORC STANDS FAR.", 0, 0);
        a.Op(EclOpcodes.OnGoto, At(EncounterAnswer), 3, L("fight"), L("flee"), L("parley"));
        a.Op(EclOpcodes.PrintClr, "THE ORC RUNS AWAY.");
        a.Op(EclOpcodes.Exit);
        a.Mark("flee");
        a.Op(EclOpcodes.PrintClr, "YOU FLEE.");
        a.Op(EclOpcodes.Exit);
        a.Mark("parley");
        a.Op(EclOpcodes.Parley, 1, 2, 3, 4, 5, At(ParleyAnswer));
        a.Op(EclOpcodes.PrintClr, "THE ORC GRUNTS AND LETS YOU PASS. SEE ENTRY 1.");
        a.Op(EclOpcodes.Exit);

        // Each venue starts from no monsters: the encounter keeps the last fight's until cleared.
        a.Mark("fight");
        a.Op(EclOpcodes.ClrMon);
        a.Op(EclOpcodes.LoadMon, Monster, 1, 1);
        a.Op(EclOpcodes.LoadMon, Undead, 1, 1);
        a.Op(EclOpcodes.Treasure, 5, 10, 0, 20, 0, 1, 0, Items);
        a.Op(EclOpcodes.Combat);
        a.Op(EclOpcodes.Exit);

        a.Mark("shop");
        a.Op(EclOpcodes.ClrMon);
        a.Op(EclOpcodes.Treasure, 0, 0, 0, 0, 0, 0, 0, Items);
        a.Op(EclOpcodes.Save, 1, At(ShopFlag));
        a.Op(EclOpcodes.Combat);
        a.Op(EclOpcodes.Exit);

        a.Mark("temple");
        a.Op(EclOpcodes.ClrMon);
        a.Op(EclOpcodes.Save, 1, At(TempleFlag));
        a.Op(EclOpcodes.Combat);
        a.Op(EclOpcodes.Exit);

        a.Mark("hall");
        a.Op(EclOpcodes.Program, 0);
        a.Op(EclOpcodes.Exit);

        a.Mark("end");
        a.Op(EclOpcodes.PrintClr, "THE QUEST IS DONE.");
        a.Op(EclOpcodes.Program, 8);
        a.Op(EclOpcodes.Exit);

        a.Mark("overland");
        a.Op(EclOpcodes.NewEcl, Overland);
        return a.Block();
    }

    /// <summary>Script 25, the overland: its entry clears the view flag (which picks the overland view) and sets the square.</summary>
    public static byte[] Script25()
    {
        var a = new Asm();
        foreach (var v in new[] { "move", "square", "move", "move", "init" }) a.Op(0, L(v));
        a.Mark("init");
        a.Op(EclOpcodes.Save, 0, At(ViewFlag));
        a.Op(EclOpcodes.Save, LandX, At(LandCellX));
        a.Op(EclOpcodes.Save, LandY, At(LandCellY));
        a.Mark("square");
        a.Op(EclOpcodes.Exit);
        a.Mark("move");
        a.Op(EclOpcodes.Return);
        return a.Block();
    }

    /// <summary>Map 0: the corridor, its events, the start square's door and the room behind it.</summary>
    public static MapDocument Map0(int disk)
    {
        var layers = PorModuleCodec.MapLayers.ToDictionary(l => l, _ => new int[256]);
        void Wall(int x, int y, string side, int type = 1, int barrier = 0)
        {
            layers["wall" + side][y * 16 + x] = type;
            layers["barrier" + side][y * 16 + x] = barrier;
        }
        for (var x = EndX; x <= StartX; x++)
        {
            Wall(x, Row, "N");
            if (x != StartX) Wall(x, Row, "S");
        }
        Wall(EndX, Row, "W");
        Wall(StartX, Row, "E");
        // The locked door between (15,1) and (15,2), then the room (14..15, 2..3).
        Wall(StartX, Row, "S", 2, 2);
        Wall(StartX, Row + 1, "N", 2, 2);
        for (var x = StartX - 1; x <= StartX; x++)
        {
            if (x != StartX) Wall(x, Row + 1, "N");
            Wall(x, Row + 2, "S");
        }
        for (var y = Row + 1; y <= Row + 2; y++)
        {
            Wall(StartX - 1, y, "W");
            Wall(StartX, y, "E");
        }
        int event_ = 1;
        foreach (var x in new[] { PrintX, EncounterX, FightX, ShopX, TempleX, HallX, EndX })
            layers["event"][Row * 16 + x] = event_++;
        layers["event"][(Row + 1) * 16 + GateX] = event_;
        return new MapDocument
        {
            Width = 16, Height = 16, Layers = layers,
            Raw = new MapRaw { Header = [0, 4] },
            Meta = new ResourceMeta { Disk = disk },
        };
    }

    /// <summary>The orc: 6 hit points, AC 7, one 1d6 attack; with a turn-undead row, the undead orc of that row.</summary>
    public static byte[] Orc(byte undeadRow = 0)
    {
        var c = new EclCharacter();
        c.Name = undeadRow > 0 ? "DEAD ORC" : "ORC";
        c[CreatureField.UndeadTurnIndex] = undeadRow;
        c[CreatureField.HpMax] = c[CreatureField.Hp] = c[CreatureField.HpRolled] = 6;
        c[CreatureField.Levels] = 1;
        c[CreatureField.Race] = 1;
        c[CreatureField.AcBase] = c[CreatureField.Ac] = c[CreatureField.AcRear] = 53;
        c[CreatureField.Thac0Base] = c[CreatureField.Thac0] = 40;
        c[CreatureField.BaseAttacks] = c[CreatureField.Attacks] = 2;
        c[CreatureField.BaseDice] = c[CreatureField.Dice] = 1;
        c[CreatureField.BaseSides] = c[CreatureField.Sides] = 6;
        c[CreatureField.MovementBase] = c[CreatureField.Movement] = 9;
        c[CreatureField.XpBase] = 10;
        c[CreatureField.InPlay] = c[CreatureField.Hostile] = c[CreatureField.Size] = c[CreatureField.AutoCombat] = 1;
        c[CreatureField.Npc] = 0x80; // a monster: the fight draws its own picture
        for (var i = 0; i < 6; i++) c[CreatureField.Abilities + i] = 10;
        return c.Record;
    }

    /// <summary>
    /// A level-2 member of the class (0 priest, 2 warrior, 5 mage, 6 rogue): 20 hit points, AC 5,
    /// abilities of 15 (the warrior's strength 18/00), some gold, the rogue's open locks at 90, and
    /// the priest and the mage know and hold their first spells.
    /// </summary>
    public static EclCharacter Member(string name, int classIndex)
    {
        var c = new EclCharacter();
        c.Name = name;
        c[CreatureField.Race] = 7;
        c[CreatureField.Class] = (byte)classIndex;
        c[CreatureField.Levels + classIndex] = c[CreatureField.LevelHighest] = 2;
        c[CreatureField.HpMax] = c[CreatureField.Hp] = c[CreatureField.HpRolled] = 20;
        c[CreatureField.AcBase] = c[CreatureField.Ac] = c[CreatureField.AcRear] = 55;
        c[CreatureField.Thac0Base] = c[CreatureField.Thac0] = 42;
        c[CreatureField.BaseAttacks] = c[CreatureField.Attacks] = 2;
        c[CreatureField.BaseDice] = c[CreatureField.Dice] = 1;
        c[CreatureField.BaseSides] = c[CreatureField.Sides] = 8;
        c[CreatureField.MovementBase] = c[CreatureField.Movement] = 12;
        c[CreatureField.Age] = 20;
        c[CreatureField.InPlay] = c[CreatureField.Size] = 1;
        c.SetWord(CreatureField.Money + 6, 200);                     // gold
        for (var i = 0; i < 6; i++) c[CreatureField.Abilities + i] = 15;
        if (classIndex == 2) (c[CreatureField.Abilities], c[CreatureField.StrengthExceptional]) = (18, 100);
        if (classIndex == 6) c[CreatureField.ThiefSkills + 1] = 90;
        if (classIndex is 0 or 5)
        {
            var first = classIndex == 0 ? 1 : 13;
            c[CreatureField.SpellsKnown + first - 1] = c[CreatureField.SpellsKnown + first] = 1;
            c[CreatureField.SpellsMemorised] = (byte)first;
            c[(classIndex == 0 ? CreatureField.ClericSlots : CreatureField.MageSlots) + 0] = 2;
        }
        return c;
    }

    /// <summary>The sample party: a warrior, a priest, a mage and a rogue.</summary>
    public static EclParty Party()
    {
        var party = new EclParty();
        party.Members.AddRange([Member("BRAN", 2), Member("ILSA", 0), Member("ODO", 5), Member("PIP", 6)]);
        party.CurrentIndex = 0;
        return party;
    }

    /// <summary>One 63-byte item of the given type, named by one word.</summary>
    public static byte[] Item(byte type, byte word)
    {
        var item = new byte[EclCharacter.ItemRecordSize];
        item[46] = type;
        item[49] = word;
        return item;
    }

    /// <summary>
    /// Writes the scripts, map, areas, monster and treasure list (the loot and the shop's stock) into
    /// the module, and the overland's tiles (all open ground) into its rules.
    /// </summary>
    public static void Write(string root, int disk)
    {
        foreach (var (id, block) in new[] { (0, Script0()), (Overland, Script25()) })
        {
            var (ecl, sidecar) = PorModuleCodec.SplitScript(block, disk, id);
            File.WriteAllBytes(Ensure(root, ResourceKey.Script(id).RelativePath(".ecl")), ecl);
            ModuleJson.Write(Ensure(root, ResourceKey.Script(id).RelativePath(".json")), sidecar with { Source = null });
        }
        ModuleJson.Write(Ensure(root, ResourceKey.Area(Overland).RelativePath(".json")), new AreaDocument
        {
            Id = Overland, Name = "THE WILDS", Views = ["overland-tiles"],
            Overland = new AreaOverland { Column = 0, Name = "THE WILDS" },
        });
        ModuleJson.Write(Ensure(root, OverlandDocument.RelativePath), new OverlandDocument
        {
            Width = 44, Height = 36, Tiles = [.. Enumerable.Repeat(1, 44 * 36)],
        });
        ModuleJson.Write(Ensure(root, ResourceKey.Map(0).RelativePath(".json")), Map0(disk));
        // Map 1, the cellar: one walled square at (1,1), only for the automap to page to.
        var cellar = Map0(disk);
        foreach (var (name, layer) in cellar.Layers) Array.Clear(layer);
        foreach (var side in "NESW") cellar.Layers["wall" + side][1 * 16 + 1] = 1;
        ModuleJson.Write(Ensure(root, ResourceKey.Map(1).RelativePath(".json")), cellar);
        ModuleJson.Write(Ensure(root, ResourceKey.Area(0).RelativePath(".json")), new AreaDocument
        {
            Id = 0, Name = "SAMPLE HALL", Maps = [0, 1], NoWrapOffMap = true,
            MapNames = new() { [0] = "SAMPLE HALL", [1] = "SAMPLE CELLAR" },
        });
        ModuleJson.Write(Ensure(root, ResourceKey.Monster(disk, Monster).RelativePath(".json")),
            new MonsterDocument { Raw = Orc() });
        ModuleJson.Write(Ensure(root, ResourceKey.Monster(disk, Undead).RelativePath(".json")),
            new MonsterDocument { Raw = Orc(1) });
        ModuleJson.Write(Ensure(root, ResourceKey.TreasureList(disk, Items).RelativePath(".json")), new RecordListDocument
        {
            RecordSize = EclCharacter.ItemRecordSize,
            Records = [new() { Raw = Item(1, 1) }, new() { Raw = Item(2, 2) }],
        });
    }

    static string Ensure(string root, string relative)
    {
        var path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        return path;
    }
}
