/*
 * Builds the 256-slot opcode tables that decode ECL commands, indexed by opcode byte. Build
 * produces a fresh base array of EclOpcodeInfo records. Each table builder takes its own copy,
 * applies span-specific overrides, and pairs it with a 256-int skip array and a dictionary of
 * extra names. Por13 takes its skip counts from the records, while Sotsb and Cotab list theirs
 * explicitly. Each table calls Build separately, so edits in one builder never reach another
 * table. The static IsHandled, Get, SkipCount and Name helpers consult only Por13.
 */
using GoldBox.Core.Ecl.Profiles;

namespace GoldBox.Core.Ecl;

/// <summary>One opcode's decode metadata.</summary>
/// <param name="Op">The opcode byte.</param>
/// <param name="Mnemonic">The command name.</param>
/// <param name="Operands">The ordered fixed-operand roles.</param>
/// <param name="Variadic">What follows the fixed operands.</param>
/// <param name="SkipCount">How many operands a skip of this command steps over.</param>
/// <param name="Source">Where the command's effect comes from.</param>
public sealed record EclOpcodeInfo(byte Op, string Mnemonic, string[] Operands, EclVariadic Variadic, int SkipCount, EclEffectSource Source)
{
    /// <summary>Fixed operand count.</summary>
    public int FixedCount => Operands.Length;

    /// <summary>Operand index holding the trailing variadic count, or -1.</summary>
    public int CountOperandIndex => Variadic switch
    {
        EclVariadic.Menu => 2, // dst, prompt, count
        EclVariadic.HMenu or EclVariadic.On => 1, // ..., count | select, count
        _ => -1,
    };

    /// <summary>Role of operand <paramref name="index"/> (fixed, trailing count, or a variadic target).</summary>
    public string Role(int index) => index < Operands.Length ? Operands[index] : Variadic switch
    {
        EclVariadic.On => "target",
        EclVariadic.Menu or EclVariadic.HMenu => "choice",
        _ => "?"
    };
}

/// <summary>
/// The opcode tables: a shared base table and the per-span variants built from it.
/// </summary>
public static class EclOpcodes
{
    /// <summary>
    /// The opcode constants double as indices into the 256-entry arrays. They run without gaps from
    /// 0 to 65, so every byte above 65 has no record in any table.
    /// </summary>
    public const byte Exit = 0;
    public const byte Goto = 1;
    public const byte Gosub = 2;
    public const byte Compare = 3;
    public const byte Add = 4;
    public const byte Sub = 5;
    public const byte Div = 6;
    public const byte Mul = 7;
    public const byte Random = 8;
    public const byte Save = 9;
    public const byte LoadChar = 10;
    public const byte LoadMon = 11;
    public const byte SetupMon = 12;
    public const byte Approach = 13;
    public const byte Picture = 14;
    public const byte InputNum = 15;
    public const byte InputStr = 16;
    public const byte Print = 17;
    public const byte PrintClr = 18;
    public const byte Return = 19;
    public const byte CmpAnd = 20;
    public const byte VMenu = 21;
    public const byte IfEq = 22;
    public const byte IfNe = 23;
    public const byte IfLt = 24;
    public const byte IfGt = 25;
    public const byte IfLe = 26;
    public const byte IfGe = 27;
    public const byte ClrMon = 28;
    public const byte PartyStr = 29;
    public const byte ChkParty = 30;
    public const byte Undefined1F = 31;
    public const byte NewEcl = 32;
    public const byte LoadFiles = 33;
    public const byte PSurprise = 34;
    public const byte Surprise = 35;
    public const byte Combat = 36;
    public const byte OnGoto = 37;
    public const byte OnGosub = 38;
    public const byte Treasure = 39;
    public const byte Rob = 40;
    public const byte EncMenu = 41;
    public const byte GetTable = 42;
    public const byte HMenu = 43;
    public const byte Parley = 44;
    public const byte Call = 45;
    public const byte Damage = 46;
    public const byte And = 47;
    public const byte Or = 48;
    public const byte SpriteOff = 49;
    public const byte FindItem = 50;
    public const byte PrintRet = 51;
    public const byte Clock = 52;
    public const byte SaveTable = 53;
    public const byte AddNpc = 54;
    public const byte LoadPieces = 55;
    public const byte Program = 56;
    public const byte Who = 57;
    public const byte Delay = 58;
    public const byte Spell = 59;
    public const byte Protect = 60;
    public const byte ClearBox = 61;
    public const byte Dump = 62;
    public const byte FindSpecial = 63;
    public const byte DestroyItems = 64;
    public const byte AddEp = 65;

    /// <summary>The base span's table.</summary>
    public static EclOpcodeTable Por13 { get; } = BuildTable();

    /// <summary>The SotSB span's table.</summary>
    public static EclOpcodeTable Sotsb { get; } = BuildSotsbTable();

    /// <summary>The Cotab span's table.</summary>
    public static EclOpcodeTable Cotab { get; } = BuildCotabTable();

    /// <summary>The base operand roles with the Cotab span's additions and skip counts.</summary>
    private static EclOpcodeTable BuildCotabTable()
    {
        // Build returns a new array on each call, so the overrides below leave Por13's records
        // untouched.
        EclOpcodeInfo[] ops = Build();
        // The with-expression copies the base record and changes only SkipCount. The three roles
        // stay "monster", "distance", "picture", while the base skip was 2.
        ops[SetupMon] = ops[SetupMon] with { SkipCount = 3 };
        // CLOCK is redefined with two roles, "amount" and "unit", replacing the base's single
        // "minutes". Its record skip of 1 matches the explicit skip array below.
        ops[Clock] = new(Clock, "CLOCK", ["amount", "unit"], EclVariadic.None, 1, EclEffectSource.Program);
        // PROTECT stays decodable here, but with one "unused" role and a Program source instead of
        // the base's "src" role and Lee source.
        ops[Protect] = new(Protect, "PROTECT", ["unused"], EclVariadic.None, 1, EclEffectSource.Program);
        // DUMP, FINDSPECIAL and DESTROYITEMS fill slots 62–64, which Build leaves null.
        ops[Dump] = new(Dump, "DUMP", [], EclVariadic.None, 0, EclEffectSource.Program);
        ops[FindSpecial] = new(FindSpecial, "FINDSPECIAL", ["effect"], EclVariadic.None, 1, EclEffectSource.Program);
        ops[DestroyItems] = new(DestroyItems, "DESTROYITEMS", ["item_type"], EclVariadic.None, 1, EclEffectSource.Program);
        // This skip array is filled from the explicit lists below, not from the records. Any code
        // not listed stays 0, for example EXIT, RETURN, the IF opcodes, VMENU, ONGOTO, ONGOSUB and
        // HMENU.
        int[] skip = new int[256];
        // A later Set for the same code would overwrite an earlier one. Each code appears in only
        // one list here.
        void Set(int n, byte[] codes) { foreach (byte c in codes) skip[c] = n; }
        Set(1, [Goto, Gosub, LoadChar, Picture, Print, PrintClr, PartyStr, NewEcl, Call, FindItem, Clock, AddNpc, Program, Who, Protect, FindSpecial, DestroyItems]);
        // UNDEF1F gets skip 2 even though slot 31 has no record.
        Set(2, [Compare, Random, Save, InputNum, InputStr, Undefined1F, PSurprise]);
        Set(3, [Add, Sub, Div, Mul, LoadMon, SetupMon, LoadFiles, Rob, GetTable, And, Or, SaveTable, LoadPieces, Spell]);
        Set(4, [CmpAnd, Surprise]);
        Set(5, [Damage]);
        Set(6, [ChkParty, Parley]);
        Set(8, [Treasure]);
        // ENCMENU's skip of 14 equals its fourteen fixed roles.
        Set(14, [EncMenu]);
        // The dictionary supplies a name for opcode 31, which has no record to take a mnemonic
        // from.
        return new EclOpcodeTable(ops, skip, new Dictionary<byte, string> { [Undefined1F] = "UNDEF1F" });
    }

    /// <summary>The base operand roles with the SotSB span's additions and skip counts.</summary>
    private static EclOpcodeTable BuildSotsbTable()
    {
        // This is a fresh copy from Build, independent of Por13 and Cotab.
        EclOpcodeInfo[] ops = Build();
        ops[SetupMon] = ops[SetupMon] with { SkipCount = 3 }; // 2→3
        ops[Clock] = new(Clock, "CLOCK", ["amount", "unit"], EclVariadic.None, 1, EclEffectSource.Program);
        ops[Dump] = new(Dump, "DUMP", [], EclVariadic.None, 0, EclEffectSource.Program);
        ops[FindSpecial] = new(FindSpecial, "FINDSPECIAL", ["effect"], EclVariadic.None, 1, EclEffectSource.Program);
        ops[DestroyItems] = new(DestroyItems, "DESTROYITEMS", ["item_type"], EclVariadic.None, 1, EclEffectSource.Program);
        // ADDEP (65) exists only in this table. Its skip of 2 is also set in the list further
        // down.
        ops[AddEp] = new(AddEp, "ADDEP", ["who", "amount"], EclVariadic.None, 2, EclEffectSource.Program);
        // Clearing the slot leaves PROTECT without decode metadata in this table. The skip list
        // below still gives it 1, and the dictionary still names it.
        ops[Protect] = null;
        int[] skip = new int[256];
        void Set(int n, byte[] codes) { foreach (byte c in codes) skip[c] = n; }
        // PROTECT remains in this list although its record is null, so its skip entry is 1, not 0.
        Set(1, [Goto, Gosub, LoadChar, Picture, Print, PrintClr, PartyStr, NewEcl, Call, FindItem, Clock, AddNpc, Program, Who, Protect, FindSpecial, DestroyItems]);
        Set(2, [Compare, Random, Save, InputNum, InputStr, Undefined1F, PSurprise, AddEp]);
        Set(3, [Add, Sub, Div, Mul, LoadMon, SetupMon, LoadFiles, Rob, GetTable, And, Or, SaveTable, LoadPieces, Spell]);
        Set(4, [CmpAnd, Surprise]);
        Set(5, [Damage]);
        Set(6, [ChkParty, Parley]);
        Set(8, [Treasure]);
        Set(14, [EncMenu]);
        // Both dictionary entries cover opcodes whose slots are null in this table: 31 and 60.
        return new EclOpcodeTable(ops, skip, new Dictionary<byte, string> { [Undefined1F] = "UNDEF1F", [Protect] = "PROTECT" });
    }

    /// <summary>
    /// Base table: skip counts come straight from each record's SkipCount.
    /// </summary>
    private static EclOpcodeTable BuildTable()
    {
        EclOpcodeInfo[] ops = Build();
        int[] skip = new int[256];
        // Slot 31 has no record, so the null-conditional would give 0; the ternary forces it to 2.
        // Bytes 66–255 resolve to 0, and every variadic record also gives 0, because Variadic
        // stores skip 0.
        for (int i = 0; i < 256; i++) skip[i] = i == Undefined1F ? 2 : ops[i]?.SkipCount ?? 0; // UNDEF1F skips 2
        return new EclOpcodeTable(ops, skip, new Dictionary<byte, string> { [Undefined1F] = "UNDEF1F" });
    }

    /// <summary>Whether the base table decodes <paramref name="op"/>.</summary>
    public static bool IsHandled(byte op) => Por13.IsHandled(op);

    /// <summary>
    /// This range check relies on IFEQ through IFGE staying contiguous, from 22 to 27. A constant
    /// renumbered between them would slip out of the check.
    /// </summary>
    public static bool IsIf(byte op) => op is >= IfEq and <= IfGe;

    /// <summary>
    /// Like the other static helpers, this reads Por13 only, so the SotSB and Cotab overrides never
    /// show through it.
    /// </summary>
    public static EclOpcodeInfo? Get(byte op) => Por13.Get(op);

    public static int SkipCount(byte op) => Por13.SkipCount(op);

    public static string Name(byte op) => Por13.Name(op);

    /// <summary>
    /// Slots left unassigned stay null: 31, and 61 onward except CLEARBOX. Callers must expect null
    /// for those bytes.
    /// </summary>
    private static EclOpcodeInfo[] Build()
    {
        EclOpcodeInfo[] t = new EclOpcodeInfo[256];
        // Fixed records always carry EclVariadic.None, with the skip count given by the caller.
        void Fixed(byte op, string name, EclEffectSource src, int skip, string[] ops) => t[op] = new(op, name, ops, EclVariadic.None, skip, src);
        // Variadic records always get SkipCount 0, because their length depends on a count operand
        // read at decode time.
        void Variadic(byte op, string name, EclEffectSource src, EclVariadic v, string[] ops) => t[op] = new(op, name, ops, v, 0, src);
        Fixed(Exit, "EXIT", EclEffectSource.Program, 0, []);
        Fixed(Goto, "GOTO", EclEffectSource.Program, 1, ["target"]);
        Fixed(Gosub, "GOSUB", EclEffectSource.Program, 1, ["target"]);
        Fixed(Compare, "COMPARE", EclEffectSource.Program, 2, ["a", "b"]);
        Fixed(Add, "ADD", EclEffectSource.Program, 3, ["a", "b", "dst"]);
        Fixed(Sub, "SUB", EclEffectSource.Program, 3, ["a", "b", "dst"]);
        Fixed(Div, "DIV", EclEffectSource.Program, 3, ["a", "b", "dst"]);
        Fixed(Mul, "MUL", EclEffectSource.Program, 3, ["a", "b", "dst"]);
        Fixed(Random, "RANDOM", EclEffectSource.Program, 2, ["max", "dst"]);
        Fixed(Save, "SAVE", EclEffectSource.Program, 2, ["src", "dst"]);
        Fixed(LoadChar, "LOADCHAR", EclEffectSource.Lee, 1, ["index"]);
        Fixed(LoadMon, "LOADMON", EclEffectSource.Lee, 3, ["monster", "count", "picture"]);
        // SETUPMON has three roles but a skip of 2 in the base. SotSB and Cotab raise it to 3.
        Fixed(SetupMon, "SETUPMON", EclEffectSource.Lee, 2, ["monster", "distance", "picture"]);
        Fixed(Approach, "APPROACH", EclEffectSource.Lee, 0, []);
        Fixed(Picture, "PICTURE", EclEffectSource.Lee, 1, ["picture"]);
        Fixed(InputNum, "INPUTNUM", EclEffectSource.Program, 2, ["digits", "dst"]);
        Fixed(InputStr, "INPUTSTR", EclEffectSource.Program, 2, ["length", "dst"]);
        Fixed(Print, "PRINT", EclEffectSource.Lee, 1, ["text"]);
        Fixed(PrintClr, "PRINTCLR", EclEffectSource.Lee, 1, ["text"]);
        Fixed(Return, "RETURN", EclEffectSource.Program, 0, []);
        Fixed(CmpAnd, "CMPAND", EclEffectSource.Program, 4, ["a1", "b1", "a2", "b2"]);
        // The "count" role sits at index 2, matching Menu's CountOperandIndex of 2. Operands from
        // index 3 onward take the role "choice".
        Variadic(VMenu, "VMENU", EclEffectSource.Program, EclVariadic.Menu, ["dst", "prompt", "count"]);
        Fixed(IfEq, "IFEQ", EclEffectSource.Program, 0, []);
        Fixed(IfNe, "IFNE", EclEffectSource.Program, 0, []);
        Fixed(IfLt, "IFLT", EclEffectSource.Program, 0, []);
        Fixed(IfGt, "IFGT", EclEffectSource.Program, 0, []);
        Fixed(IfLe, "IFLE", EclEffectSource.Program, 0, []);
        Fixed(IfGe, "IFGE", EclEffectSource.Program, 0, []);
        Fixed(ClrMon, "CLRMON", EclEffectSource.Lee, 0, []);
        Fixed(PartyStr, "PARTYSTR", EclEffectSource.Program, 1, ["dst"]);
        Fixed(ChkParty, "CHKPARTY", EclEffectSource.Lee, 6, ["field", "effect", "dst_min", "dst_max", "dst_avg", "dst_any"]);
        Fixed(NewEcl, "NEWECL", EclEffectSource.Program, 1, ["script"]);
        Fixed(LoadFiles, "LOADFILES", EclEffectSource.Program, 3, ["map", "unused", "picture"]);
        Fixed(PSurprise, "PSURPRISE", EclEffectSource.Program, 2, ["dst_party", "dst_mon"]);
        Fixed(Surprise, "SURPRISE", EclEffectSource.Program, 4, ["party1", "party2", "mon1", "mon2"]);
        Fixed(Combat, "COMBAT", EclEffectSource.Lee, 0, []);
        // Both ON commands keep the count at index 1, as CountOperandIndex gives for On. The
        // trailing operands take the role "target".
        Variadic(OnGoto, "ONGOTO", EclEffectSource.Program, EclVariadic.On, ["select", "count"]);
        Variadic(OnGosub, "ONGOSUB", EclEffectSource.Program, EclVariadic.On, ["select", "count"]);
        Fixed(Treasure, "TREASURE", EclEffectSource.Lee, 8, ["cp", "sp", "ep", "gp", "pp", "gems", "jewelry", "items"]);
        Fixed(Rob, "ROB", EclEffectSource.Lee, 3, ["whole_party", "money_pct", "item_chance"]);
        Fixed(EncMenu, "ENCMENU", EclEffectSource.Lee, 14, ["monster", "distance", "picture", "dst", "r_combat", "r_wait", "r_flee", "r_advance", "r_parley", "msg0", "msg1", "msg2", "move1", "move2"]);
        Fixed(GetTable, "GETTABLE", EclEffectSource.Program, 3, ["table", "index", "dst"]);
        // HMENU has no prompt, so its count is at index 1 rather than 2. The operands after it are
        // "choice".
        Variadic(HMenu, "HMENU", EclEffectSource.Program, EclVariadic.HMenu, ["dst", "count"]);
        Fixed(Parley, "PARLEY", EclEffectSource.Lee, 6, ["haughty", "sly", "nice", "meek", "abusive", "dst"]);
        Fixed(Call, "CALL", EclEffectSource.Program, 1, ["routine"]);
        Fixed(Damage, "DAMAGE", EclEffectSource.Lee, 5, ["attack", "dice", "sides", "bonus", "extra"]);
        Fixed(And, "AND", EclEffectSource.Program, 3, ["a", "b", "dst"]);
        Fixed(Or, "OR", EclEffectSource.Program, 3, ["a", "b", "dst"]);
        Fixed(SpriteOff, "SPRITEOFF", EclEffectSource.Lee, 0, []);
        Fixed(FindItem, "FINDITEM", EclEffectSource.Program, 1, ["item"]);
        Fixed(PrintRet, "PRINTRET", EclEffectSource.Lee, 0, []);
        // The base CLOCK has a single "minutes" role. SotSB and Cotab replace it with "amount" and
        // "unit".
        Fixed(Clock, "CLOCK", EclEffectSource.Program, 1, ["minutes"]);
        Fixed(SaveTable, "SAVETABLE", EclEffectSource.Program, 3, ["src", "table", "index"]);
        // ADDNPC lists two roles but a skip of 1, so a skip of this command steps over only
        // "monster".
        Fixed(AddNpc, "ADDNPC", EclEffectSource.Lee, 1, ["monster", "morale"]);
        Fixed(LoadPieces, "LOADPIECES", EclEffectSource.Program, 3, ["walldef1", "walldef2", "walldef3"]);
        Fixed(Program, "PROGRAM", EclEffectSource.Program, 1, ["program"]);
        Fixed(Who, "WHO", EclEffectSource.Lee, 1, ["prompt"]);
        Fixed(Delay, "DELAY", EclEffectSource.Program, 0, []);
        Fixed(Spell, "SPELL", EclEffectSource.Lee, 3, ["spell", "dst_slot", "dst_char"]);
        // PROTECT differs per span: here it has a Lee source and a "src" role, Cotab replaces it,
        // and SotSB removes it.
        Fixed(Protect, "PROTECT", EclEffectSource.Lee, 1, ["src"]);
        Fixed(ClearBox, "CLEARBOX", EclEffectSource.Lee, 0, []);
        // The caller owns the returned array and may mutate it freely, because no other table
        // shares it.
        return t;
    }
}
