/*
 * Checks that an Amiga hunk executable is one known build, then takes text settings out of it.
 * Read returns the font name and height, the screen pens, a 16-colour palette, three highlight
 * pens and the copper colour pokes. ReadCalls returns the pens and strings used by single text
 * calls. Both parse the hunks and relocations afresh and compare fixed byte runs and relocated
 * longwords against their tables, returning null on the first mismatch or on a DaxFormatException.
 * Values are read from fixed offsets only after those checks pass, so each table and the offsets
 * read after it must change together.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GoldBox.Data.Dax;

namespace GoldBox.Data.Module.Por;

/// <summary>
/// Reads from the Amiga Pools of Radiance program the text setup of its
/// screens: the window font's name and height, the interface palette and
/// pens, and the strings and pens its text calls draw with. Every value is
/// taken only after the code around it has been checked against the bytes
/// and relocations of the known build.
/// </summary>
public static class PorAmigaText
{
    public const string Container = "poolrad";
    public const int Id = 8;
    public const string Category = "font";

    public const byte SetBit = 1;

    /// <summary>
    /// Hunk and offset of the text attribute that Read takes apart: a relocated longword holding
    /// the font name's offset in the same hunk, then a 16-bit height. The palette sits in hunk 2 at
    /// offset 32.
    /// </summary>
    private const int TextAttrHunk = 2;
    private const int TextAttrAt = 78;
    private const int ColourHunk = 2;

    /// <summary>
    /// Pen names and string keys under which ReadCalls stores what it reads.
    /// </summary>
    public const string KeyPagePen = "keyPage";
    public const string PagePromptKey = "PagePrompt";
    public const string TimedWarnPen = "timedWarn";
    public const string ItemBoxPen = "itemBox";
    public const string LootItemsPromptKey = "Loot.ItemsPrompt";
    public const string CoinListKey = "Coin.ListName";
    public const string EndLineKey = "EndGame.Line";
    /// <summary>
    /// Seven coin names, each in an 11-byte slot that must hold its own zero terminator.
    /// </summary>
    private const int CoinKinds = 7;
    private const int CoinListStride = 11;
    public const string KeyDamagePen = "keyDamage";
    public const string DamageLinePen = "damageLine";
    public const string PortraitPromptPen = "portraitPrompt";
    public const string PortraitWordsPen = "portraitWords";
    public const string PortraitCapitalsPen = "portraitCapitals";
    public const string HmenuWordsPen = "hmenuWords";
    public const string HmenuCapitalsPen = "hmenuCapitals";
    public const string RestInterruptPen = "restInterrupt";
    public const string RestHealPen = "restHeal";
    public const string YesNoWarnPen = "yesNoWarn";
    public const string YesNoSwappedWordsPen = "yesNoSwappedWords";
    public const string YesNoSwappedCapitalsPen = "yesNoSwappedCapitals";
    public const string PartyMenuKey = "PartyMenu.";
    public const string ViewRenameKey = "View.Rename";
    /// <summary>
    /// Eleven party-menu strings in 42-byte slots, keyed PartyMenu.0 to PartyMenu.10. The whole
    /// 462-byte table must lie inside its hunk.
    /// </summary>
    public const int PartyMenuEntries = 11;
    public const int PartyMenuStride = 42;
    public const string ShopMoneyLeftKey = "Msg.ShopMoneyLeft";
    public const string TempleMoneyLeftKey = "Msg.TempleMoneyLeft";
    public const string CampQuitKey = "Msg.QuitToDos";
    public const string DropQuitKey = "Msg.QuitToDosDrop";
    public const string TreasureClaimPen = "treasureClaim";
    public const string RestMenuKey = "Camp.RestMenu";
    public const string MonstersOnKey = "Camp.MonstersOn";
    public const string MonstersOffKey = "Camp.MonstersOff";
    public const string PortraitsOnKey = "Camp.PortraitsOn";
    public const string PortraitsOffKey = "Camp.PortraitsOff";
    public const string PicsExitKey = "Camp.PicsExit";
    public const string CampLinePrefix = "Camp.";
    public const string DeveloperKey = "Creation.Developer.";
    public const string DeveloperPen = "creationDeveloper";
    /// <summary>
    /// Compared with the tick count pushed for every credit line; ReadDevelopers rejects the code
    /// if any line pushes another value.
    /// </summary>
    public const int DeveloperTicks = 100;

    /// <summary>The byte the game prints as a space that does not break a line.</summary>
    public const char JoinedSpace = 'ÿ';

    /// <summary>The copper pokes in the main code hunk, each a
    /// <c>pea value.w</c> followed by a <c>pea register.l</c>.</summary>
    private static readonly int[] CopperMoves = { 676, 698, 720, 742, 768, 790 };

    /// <summary>
    /// Each entry gives the hunk and offset of a 16-bit pen operand and which of the three
    /// highlight pens it sets. Every pen appears at two sites, and the two must agree.
    /// </summary>
    private static readonly (int Hunk, int At, int Pen)[] HighlightSites =
    {
        (13, 15206, 0), (13, 15332, 1), (13, 15412, 2), (13, 12616, 0), (13, 12824, 1), (13, 12928, 2),
    };

    /// <summary>
    /// Byte runs, in hex, that must appear at hunk:offset before Read trusts any value. Several end
    /// just before an operand read later, such as the 4878 in front of each highlight pen word.
    /// </summary>
    private static readonly (int Hunk, int At, string Hex)[] CodeChecks =
    {
        (1, 452, "4879"), (1, 458, "4eba511e23c0"), (1, 606, "23e80032"), (1, 858, "2eb9"), (1, 864, "2f39"),
        (1, 870, "4eba4eb6"), (1, 21022, "4ef9"), (38, 44, "4eaeffbe"), (1, 528, "7e007020be806c1c"), (1, 540, "41f9"),
        (25, 2668, "7001b02d001f660000fa"), (25, 2678, "7010ba006416"), (25, 2782, "e78072001206e7815c81"),
        (25, 2806, "4297"), (25, 2836, "700010055280"), (25, 2860, "e7805280"), (25, 3166, "7010ba006416"),
        (25, 3254, "48780001"), (25, 3364, "1007e7805280"), (25, 3392, "700010055280"), (25, 3410, "4297"),
        (16, 9540, "4878"), (16, 9560, "4eba303e"), (16, 9594, "4878"), (16, 9612, "4eba300a"), (16, 21912, "4ef9"),
        (13, 19186, "4a2b010f660478"), (13, 19194, "600e7001b02b0110660478"), (13, 19206, "600278"),
        (13, 19230, "4eba184a"), (13, 25450, "4ef9"), (19, 10162, "4878"), (19, 10166, "4878"), (19, 10170, "4878"),
        (19, 10186, "6100260a"), (19, 19952, "1e2d00131c2d00171a2d001b"), (19, 20238, "700010075280"),
        (19, 20302, "70001007"), (19, 20508, "74001405"), (19, 20552, "74001406"), (19, 4152, "4878"),
        (19, 4156, "4eba576c"), (19, 26538, "4ef9"), (13, 15204, "4878"), (13, 15218, "48780001"), (13, 15268, "5083"),
        (13, 15330, "4878"), (13, 15410, "4878"), (13, 12614, "4878"), (13, 12628, "48780001"), (13, 12656, "5280"),
        (13, 12702, "5381"), (13, 12732, "5c84"), (13, 12822, "4878"), (13, 12926, "4878"),
        (1, 656, "4878000a487800c0"), (1, 666, "4eba503c"), (19, 20702, "e782"), (19, 20712, "337c00c00006"),
        (19, 20726, "e7825482"), (19, 20738, "337c0008000a"), (19, 20748, "4269000c"), (19, 20766, "337c00010010"),
        (25, 3720, "1e2d000b"), (25, 3748, "70001007"), (25, 3766, "6100fd84"),
    };

    /// <summary>
    /// Each entry requires a relocation in the first hunk at the offset, aimed at the target hunk,
    /// whose stored longword equals the value. The first entry points at hunk 2 offset 78, the text
    /// attribute.
    /// </summary>
    private static readonly (int Hunk, int At, int Target, uint Value)[] RelocChecks =
    {
        (1, 454, 2, 78u), (1, 464, 32, 32u), (1, 610, 32, 36u), (1, 860, 32, 32u), (1, 866, 32, 36u),
        (1, 21024, 38, 28u), (1, 542, 2, 0u), (16, 21914, 25, 4332u), (13, 25452, 25, 3132u), (19, 26540, 25, 3704u),
    };

    /// <summary>
    /// Pen index, hunk, offset and operand size in bytes (2 for a word, 1 for a byte). Sites that
    /// share an index, such as index 10 at three sites, must read the same value.
    /// </summary>
    private static readonly (int Index, int Hunk, int At, int Size)[] PenSites =
    {
        (10, 16, 9542, 2), (10, 16, 9596, 2), (12, 13, 19193, 1), (14, 13, 19205, 1), (11, 13, 19209, 1),
        (13, 19, 4154, 2), (13, 19, 10172, 2), (10, 19, 10168, 2), (15, 19, 10164, 2),
    };

    /// <summary>
    /// Offsets in hunk 13 of the longword operands of the end-game lines' pushes. The word two
    /// bytes before each one must be 0x4879.
    /// </summary>
    private static readonly int[] EndLinePeas =
    {
        9958, 9980, 10002, 10064, 10086, 10108, 10130, 10156, 10178, 10232, 10258, 10280, 10302,
    };

    /// <summary>
    /// Byte runs ReadCalls requires before it reads any pen or string. Most sit just before an
    /// operand it reads, e.g. 4878 at hunk 25 offset 4614, in front of the key-page pen word at
    /// 4616.
    /// </summary>
    private static readonly (int Hunk, int At, string Hex)[] CallChecks =
    {
        (25, 4608, "4879"), (25, 4614, "4878"), (25, 4618, "6100fc6c"), (16, 18130, "4879"), (16, 18136, "4878"),
        (16, 18140, "4eba0f5c"), (16, 22074, "4ef9"), (4, 9060, "4879"), (4, 9066, "4878"), (4, 9070, "4eba3774"),
        (4, 23268, "4ef9"), (4, 9092, "486dff002f00"), (4, 9098, "4878"),
        (4, 9102, "48780016487800264878001148780001"), (4, 9118, "4eba3696"), (4, 23094, "4ef9"),
        (10, 14200, "4878"), (10, 14204, "4878"), (10, 14208, "4878"), (10, 14212, "4879"), (10, 14218, "4879"),
        (10, 14224, "4eba3758"), (10, 28394, "4ef9"), (10, 1650, "41f9"), (10, 1656, "43edfe09303c01cd"),
        (16, 11734, "4eba28da"), (16, 22194, "4ef9"), (4, 6434, "1e2d001f1c2d0023"), (4, 6490, "4878"),
        (4, 6494, "4878"), (4, 6498, "4878"), (4, 6510, "4eba415c"), (4, 23244, "4ef9"), (1, 13908, "4878"),
        (1, 13920, "4eba1b5c"), (1, 13928, "4eba1d28"), (1, 12778, "4878"), (1, 12790, "4eba1fc6"),
        (1, 12814, "4eba2182"), (1, 20926, "4ef9"), (1, 21394, "4ef9"), (10, 21556, "10280085"), (10, 21572, "4879"),
        (22, 22520, "4879"), (22, 22526, "70012f00487800"), (25, 17522, "4879"), (25, 17528, "70012f00487800"),
        (1, 12378, "4878001048"), (1, 12382, "4878001c48"), (1, 12386, "4878001a"), (1, 12390, "4879"),
        (1, 12396, "4879"), (1, 12402, "4eba2312"), (1, 21382, "4ef9"), (1, 20116, "4a39"), (1, 20122, "6718"),
        (1, 20128, "4879"), (1, 20152, "4879"), (1, 20170, "4a39"), (1, 20176, "6718"), (1, 20182, "4879"),
        (1, 20206, "4879"), (1, 20228, "4879"), (1, 20272, "4879"), (1, 20278, "4eba044e"), (1, 16020, "48780010"),
        (1, 16024, "4878001c"), (1, 16028, "4878"), (1, 16032, "4879"), (1, 16038, "4eba152c"), (1, 21460, "4ef9"),
        (1, 20648, "4eba02e2"), (1, 20664, "4879"), (1, 20670, "4eba0314"), (1, 19294, "4879"),
        (1, 19300, "4eba086e"), (19, 3162, "4879"), (19, 3168, "7001"), (19, 3194, "4879"), (19, 3200, "42a74878"),
        (19, 3206, "487800164878002648780011487800014eba5aac"), (19, 26436, "4ef9"), (19, 2140, "4879"),
        (19, 2146, "4879"), (19, 2156, "4eba5e1c"), (19, 26250, "4ef9"), (25, 14962, "4878"), (25, 14966, "4878"),
        (25, 14970, "4878001a"), (25, 14974, "4879"), (25, 14980, "4eba0ef6"), (25, 18812, "4ef9"),
        (19, 22746, "1e2d000f1c2d00131a2d0017"), (19, 22786, "4879"), (19, 22796, "6100f4c8"), (19, 10340, "4878"),
        (19, 10344, "4879"), (19, 10350, "4eba3e74"), (19, 26340, "4ef9"), (19, 2140, "4879"), (19, 2146, "4879"),
        (19, 2156, "4eba5e1c"), (19, 26250, "4ef9"),
    };

    /// <summary>
    /// Relocated longwords checked by ReadCalls in the same form as RelocChecks. Most sit two bytes
    /// after a jmp stub opcode listed in CallChecks, e.g. hunk 16 offset 22076 after the 4ef9 at
    /// 22074.
    /// </summary>
    private static readonly (int Hunk, int At, int Target, uint Value)[] CallRelocs =
    {
        (16, 22076, 25, 3704u), (4, 23270, 25, 3704u), (4, 23096, 25, 4332u), (10, 28396, 19, 19926u),
        (16, 22196, 4, 6416u), (4, 23246, 19, 19926u), (1, 20928, 25, 3132u), (1, 21396, 25, 3450u),
        (1, 21384, 19, 19926u), (1, 20118, 32, 189u), (1, 20172, 32, 188u), (1, 21462, 19, 22728u),
        (25, 18814, 19, 22728u), (19, 26342, 25, 3600u), (19, 26252, 13, 11126u), (19, 26438, 25, 4332u),
    };

    /// <summary>The pen indices the program sets at its pen sites, in
    /// ascending order.</summary>
    public static IReadOnlyList<int> ReadColours { get; } = [.. PenSites.Select(s => s.Index).Distinct().Order()];

    /// <summary>
    /// Passes the font and the fixed value 17 to PorAmigaRunes.Cells and returns its result
    /// unchanged.
    /// </summary>
    public static byte[][] Cells(AmigaDiskFont font) => PorAmigaRunes.Cells(font, 17);

    /// <summary>Reads the window font's name and height, the screen pens,
    /// the interface palette, the highlight pens and the copper pokes, or
    /// returns null if the program is not the build they were read from.</summary>
    public static PorAmigaText.Setup? Read(byte[] program)
    {
        // Only a DaxFormatException is turned into null; any other exception from parsing or
        // reading reaches the caller.
        try
        {
            IReadOnlyList<AmigaHunk> hunks = AmigaHunks.Parse(program);

            // File offset of a hunk's data, or null when the index lies past the last hunk.
            int? Base(int hunk) => hunk < hunks.Count ? hunks[hunk].DataOffset : null;

            // True when length bytes from at fit inside the hunk's Size; e.g. In(2, 32, 32) needs
            // a size of at least 64.
            bool In(int hunk, int at, int length) => Base(hunk) is not null && at >= 0 && at + length <= hunks[hunk].Size;

            // Kept as a set so each check is a lookup by hunk, target hunk and offset.
            HashSet<AmigaReloc> relocs = AmigaHunks.Relocations(program).ToHashSet();

            foreach ((int hunk, int at, string hex) in CodeChecks)
            {
                byte[] expected = Convert.FromHexString(hex);
                // Fails on the first run that is out of range or differs from the expected bytes.
                if (!In(hunk, at, expected.Length) || !program.AsSpan(Base(hunk)!.Value + at, expected.Length).SequenceEqual(expected))
                {
                    return null;
                }
            }

            foreach ((int hunk, int at, int reloc, uint target) in RelocChecks)
            {
                // The relocation must exist, and the longword it patches must hold the expected
                // offset into the target hunk, as stored before loading adds that hunk's base.
                if (!In(hunk, at, 4) || !relocs.Contains(new AmigaReloc(hunk, reloc, at)) || BinaryPrimitives.ReadUInt32BigEndian(program.AsSpan(Base(hunk)!.Value + at)) != target)
                {
                    return null;
                }
            }

            // The text attribute: a relocated pointer to the font's name,
            // then the font's height.
            int at78 = Base(TextAttrHunk)!.Value + TextAttrAt;
            // Eight bytes must fit, and the pointer must carry a relocation back into hunk 2, so
            // the name lies in the same hunk.
            if (!In(TextAttrHunk, TextAttrAt, 8) || !relocs.Contains(new AmigaReloc(TextAttrHunk, 2, TextAttrAt)))
            {
                return null;
            }

            // The stored longword is the name's offset within hunk 2, and at least its first byte
            // must be in range.
            int amigaFont = (int)BinaryPrimitives.ReadUInt32BigEndian(program.AsSpan(at78));
            if (!In(TextAttrHunk, amigaFont, 1))
            {
                return null;
            }

            // The span stops at the hunk's end. A name with no terminator inside the hunk gives
            // -1, and that is rejected below, as is an empty name.
            Span<byte> name = program.AsSpan(Base(TextAttrHunk)!.Value + amigaFont, hunks[TextAttrHunk].Size - amigaFont);
            int nameEnd = name.IndexOf((byte)0);
            if (nameEnd <= 0)
            {
                return null;
            }

            // The height is the word four bytes after the pointer, and any height other than 8
            // rejects the program. The 16 palette words at offsets 32 to 63 of hunk 2 must also
            // fit.
            int fontHeight = BinaryPrimitives.ReadUInt16BigEndian(program.AsSpan(at78 + 4));
            if (fontHeight != 8 || !In(ColourHunk, 32, 32))
            {
                return null;
            }

            // Every pen starts as PorAmigaRunes.ScreenPen of its index, and only the indices in
            // PenSites are then replaced.
            int[] pens = Enumerable.Range(0, 16)
                .Select(PorAmigaRunes.ScreenPen).ToArray();
            var found = new Dictionary<int, int>();
            foreach ((int index, int hunk, int at, int size) in PenSites)
            {
                // Size 2 reads a big-endian word; any other size reads a single byte.
                int value = size == 2
                    ? BinaryPrimitives.ReadUInt16BigEndian(program.AsSpan(Base(hunk)!.Value + at))
                    : program[Base(hunk)!.Value + at];
                // A pen must be an even value from 16 to 30, so 18 passes while 17 and 32 fail. A
                // later site must repeat the value already found for its index.
                if (value < 16 || value % 2 != 0 || value + 1 >= 32
                    || found.TryGetValue(index, out int prior) && prior != value)
                {
                    return null;
                }

                pens[index] = found[index] = value;
            }

            // Converts the 16 twelve-bit colour words at hunk 2 offset 32 into the interface
            // palette.
            byte[] rgb = AmigaHunks.Rgb12To24(
                program.AsSpan(Base(ColourHunk)!.Value + 32),
                16);

            int[] highlight = new int[3];
            var seen = new bool[3];
            foreach ((int hunk, int at, int pen) in HighlightSites)
            {
                // Each operand is a word. A value of 32 or more, or one that disagrees with the
                // earlier site for the same pen, fails.
                int value = BinaryPrimitives.ReadUInt16BigEndian(program.AsSpan(Base(hunk)!.Value + at));
                if (value >= 32 || seen[pen] && highlight[pen] != value)
                {
                    return null;
                }

                highlight[pen] = value;
                seen[pen] = true;
            }

            // The first highlight pen must come from the upper half of the 32 colours and the
            // other two from the lower half; e.g. 17, 3, 5 passes while 17, 16, 5 fails.
            if (highlight[0] < 16
                || highlight[1] >= 16
                || highlight[2] >= 16)
            {
                return null;
            }

            var rows = new List<int>();
            foreach (int poke in CopperMoves)
            {
                // Ten bytes: pea opcode, 16-bit colour value, pea opcode, 32-bit register address.
                ReadOnlySpan<byte> move = program.AsSpan(Base(1)!.Value + poke, 10);
                if (move[0] != 0x48 || move[1] != 0x78 || move[4] != 0x48 || move[5] != 0x79)
                {
                    return null;
                }

                int value = BinaryPrimitives.ReadUInt16BigEndian(move[2..]);
                // 0xDFF180 is where the Amiga custom chips' colour registers begin, so subtracting
                // it leaves a byte offset into 32 two-byte registers.
                int register = (int)BinaryPrimitives.ReadUInt32BigEndian(move[6..]) - 0xDFF180;
                // The register offset must be even and below 64, and the value must fit in 12
                // bits; e.g. address 0xDFF1A2 gives offset 34, which is colour 17.
                if (register < 0 || register >= 64 || register % 2 != 0 || value > 0xFFF)
                {
                    return null;
                }

                // Row24 gets a colour index and then a value for each of the six pokes: twelve
                // numbers in poke order.
                rows.Add(register / 2);
                rows.Add(value);
            }

            // The name is decoded as Latin-1 up to, but not including, its terminator.
            return new PorAmigaText.Setup(
                Encoding.Latin1.GetString(name[..nameEnd]), fontHeight, pens, rgb, highlight, rows.ToArray());
        }
        catch (DaxFormatException)
        {
            return null;
        }
    }

    /// <summary>Reads the pens and strings of the text calls whose text is
    /// still in the program, or returns null if the program is not the
    /// build they were read from.</summary>
    public static PorAmigaText.Calls? ReadCalls(byte[] program)
    {
        // As in Read, a DaxFormatException becomes null and other exceptions propagate.
        try
        {
            IReadOnlyList<AmigaHunk> hunks = AmigaHunks.Parse(program);
            HashSet<AmigaReloc> relocs = AmigaHunks.Relocations(program).ToHashSet();

            int? Base(int hunk) => hunk < hunks.Count ? hunks[hunk].DataOffset : null;

            bool In(int hunk, int at, int length) => Base(hunk) is not null && at >= 0 && at + length <= hunks[hunk].Size;

            // Reads a big-endian word at hunk:offset without checking the range itself.
            int Word(int hunk, int at) => BinaryPrimitives.ReadUInt16BigEndian(program.AsSpan(Base(hunk)!.Value + at));

            (int Hunk, int Offset)? RelocatedTarget(int hunk, int at)
            {
                // Scans every relocation for one that patches exactly this hunk and offset; the
                // first match decides.
                foreach (AmigaReloc reloc in relocs)
                {
                    if (reloc.Hunk == hunk && reloc.Offset == at)
                    {
                        int target = (int)BinaryPrimitives.ReadUInt32BigEndian(program.AsSpan(Base(hunk)!.Value + at));
                        // Null unless the stored offset falls inside the target hunk.
                        return In(reloc.Target, target, 1) ? (reloc.Target, target) : null;
                    }
                }

                return null;
            }

            string? ReadStringAt((int Hunk, int Offset)? place, int max)
            {
                // A missing or out-of-range relocation passes through as null.
                if (place is not { } p)
                {
                    return null;
                }

                // The window is max bytes or the rest of the hunk, whichever is shorter, so the
                // terminator must lie inside both.
                ReadOnlySpan<byte> text = program.AsSpan(Base(p.Hunk)!.Value + p.Offset, Math.Min(max, hunks[p.Hunk].Size - p.Offset));
                int end = text.IndexOf((byte)0);
                foreach (byte b in text[..Math.Max(end, 0)])
                {
                    // Only bytes 32 to 126 and 0xFF, the joined space, are allowed before the
                    // terminator.
                    if (b < 32 || b > 126 && b != JoinedSpace)
                    {
                        return null;
                    }
                }

                // With no terminator in the window, nothing was checked above and the string is
                // refused. A zero first byte gives an empty string instead, which the callers then
                // judge.
                if (end < 0)
                {
                    return null;
                }

                return Encoding.Latin1.GetString(text[..end]);
            }

            // A pea of the item box's pen word.
            bool PushesItemPen(int at) => In(10, at, 4) && Word(10, at) == 0x4878 && Word(10, at + 2) == Word(10, 22020);

            // Reads one end-game line: the word two bytes before the operand must be 0x4879, and
            // the relocated string may run to 60 bytes.
            string? EndLine(int at)
            {
                if (!In(13, at - 2, 6) || Word(13, at - 2) != 0x4879)
                {
                    return null;
                }

                return ReadStringAt(RelocatedTarget(13, at), 60);
            }

            foreach ((int hunk, int at, string hex) in CallChecks)
            {
                byte[] expected = Convert.FromHexString(hex);
                // Any out-of-range or differing run rejects the program before anything is read.
                if (!In(hunk, at, expected.Length) || !program.AsSpan(Base(hunk)!.Value + at, expected.Length).SequenceEqual(expected))
                {
                    return null;
                }
            }

            foreach ((int hunk, int at, int reloc, uint target) in CallRelocs)
            {
                // Same relocation test as in Read, here over CallRelocs.
                if (!In(hunk, at, 4) || !relocs.Contains(new AmigaReloc(hunk, reloc, at)) || BinaryPrimitives.ReadUInt32BigEndian(program.AsSpan(Base(hunk)!.Value + at)) != target)
                {
                    return null;
                }
            }

            // Each pen is the word operand two bytes after a 0x4878 opcode that CallChecks has
            // already matched.
            var pens = new Dictionary<string, int>
            {
                [PorAmigaText.KeyPagePen] = Word(25, 4616),
                [PorAmigaText.KeyDamagePen] = Word(16, 18138),
                [PorAmigaText.DamageLinePen] = Word(4, 9100),
                [PorAmigaText.PortraitCapitalsPen] = Word(10, 14202),
                [PorAmigaText.PortraitWordsPen] = Word(10, 14206),
                [PorAmigaText.PortraitPromptPen] = Word(10, 14210),
                [PorAmigaText.HmenuCapitalsPen] = Word(4, 6492),
                [PorAmigaText.HmenuWordsPen] = Word(4, 6496),
                [PorAmigaText.RestInterruptPen] = Word(1, 13910),
                [PorAmigaText.RestHealPen] = Word(1, 12780),
                [PorAmigaText.YesNoWarnPen] = Word(1, 16030),
                [PorAmigaText.YesNoSwappedWordsPen] = Word(25, 14968),
                [PorAmigaText.YesNoSwappedCapitalsPen] = Word(25, 14964),
                [PorAmigaText.TimedWarnPen] = Word(19, 10342),
                [PorAmigaText.TreasureClaimPen] = Word(19, 3204),
            };

            // The damage key pen is pushed again at hunk 4 offset 9068, and that copy must match.
            // Every pen must also be at most 30.
            if (Word(4, 9068) != pens[PorAmigaText.KeyDamagePen] || pens.Values.Any(p => p is < 0 or > 30))
            {
                return null;
            }

            // The item box pen is kept only when all six sites push the same word as the one at
            // offset 22020 and that word is from 16 to 30. Otherwise the key is left out and
            // reading goes on.
            if (new[] { 22018, 23148, 25100, 25486, 25654, 25726 }.All(PushesItemPen))
            {
                int item = Word(10, 22020);
                if (item is >= 16 and <= 30)
                {
                    pens[PorAmigaText.ItemBoxPen] = item;
                }
            }

            var strings = new Dictionary<string, string>();
            // The page prompt's pointer follows the 0x4879 checked at hunk 25 offset 4608. An
            // empty or unreadable prompt fails the whole call.
            string? page = ReadStringAt(RelocatedTarget(25, 4610), 80);
            if (page is not { Length: > 0 })
            {
                return null;
            }

            strings[PorAmigaText.PagePromptKey] = page;
            string? viewRename = ReadStringAt(RelocatedTarget(10, 21574), 40);
            if (viewRename is not { Length: > 0 })
            {
                return null;
            }

            strings[PorAmigaText.ViewRenameKey] = viewRename;

            // Both money-left messages may run to 120 bytes, and both are required.
            string? shopLeft = ReadStringAt(RelocatedTarget(22, 22522), 120);
            string? templeLeft = ReadStringAt(RelocatedTarget(25, 17524), 120);
            if (shopLeft is not { Length: > 0 } || templeLeft is not { Length: > 0 })
            {
                return null;
            }

            strings[PorAmigaText.ShopMoneyLeftKey] = shopLeft;
            strings[PorAmigaText.TempleMoneyLeftKey] = templeLeft;

            // The two quit messages and the loot prompt are required; a failure in any one of them
            // rejects the program.
            string? campQuit = ReadStringAt(RelocatedTarget(1, 20666), 60);
            string? dropQuit = ReadStringAt(RelocatedTarget(1, 19296), 60);
            string? lootItems = ReadStringAt(RelocatedTarget(19, 2148), 40);
            if (campQuit is not { Length: > 0 } || dropQuit is not { Length: > 0 } || lootItems is not { Length: > 0 })
            {
                return null;
            }

            strings[PorAmigaText.CampQuitKey] = campQuit;
            strings[PorAmigaText.DropQuitKey] = dropQuit;
            strings[PorAmigaText.LootItemsPromptKey] = lootItems;

            // The party menu: a table of fixed-width strings.
            if (RelocatedTarget(10, 1652) is not { } table || !In(table.Hunk, table.Offset, PartyMenuEntries * PartyMenuStride))
            {
                return null;
            }

            for (int i = 0; i < PartyMenuEntries; i++)
            {
                // Slot i starts 42 × i bytes into the table, e.g. slot 3 at offset 126. Each slot
                // must be non-empty, with its terminator inside the slot.
                string? menu = ReadStringAt((table.Hunk, table.Offset + PartyMenuStride * i), PartyMenuStride);
                if (menu is not { Length: > 0 })
                {
                    return null;
                }

                strings[$"{PorAmigaText.PartyMenuKey}{i}"] = menu;
            }

            // These two pushed pointers must each lead straight to a zero byte, giving the empty
            // string; a missing relocation or any text fails the call.
            if (ReadStringAt(RelocatedTarget(1, 12398), 4) != "" || ReadStringAt(RelocatedTarget(1, 20274), 4) != "")
            {
                return null;
            }

            // Six camp lines, each required and up to 60 bytes, keyed by the names paired with
            // their operand offsets in hunk 1.
            foreach ((string key, int at) in new[]
            {
                (PorAmigaText.RestMenuKey, 12392), (PorAmigaText.MonstersOnKey, 20130), (PorAmigaText.MonstersOffKey, 20154), (PorAmigaText.PortraitsOnKey, 20184), (PorAmigaText.PortraitsOffKey, 20208), (PorAmigaText.PicsExitKey, 20230),
            })
            {
                string? line = ReadStringAt(RelocatedTarget(1, at), 60);
                if (line is not { Length: > 0 })
                {
                    return null;
                }

                strings[key] = line;
            }

            // The coins' names: a table of fixed-width strings.
            if (In(19, 15106, 12)
                && program.AsSpan(Base(19)!.Value + 15106, 4).SequenceEqual(Convert.FromHexString("720b4eba"))
                && program.AsSpan(Base(19)!.Value + 15112, 2).SequenceEqual(Convert.FromHexString("41f9"))
                && RelocatedTarget(19, 15114) is { } coins)
            {
                // Coin names are optional and are read only after the lead-in bytes at hunk 19
                // offsets 15106 and 15112 match. Each name sits 11 bytes after the one before,
                // e.g. the fifth at offset 44.
                var list = new string?[CoinKinds];
                for (int i = 0; i < CoinKinds; i++)
                {
                    list[i] = ReadStringAt((coins.Hunk, coins.Offset + CoinListStride * i), CoinListStride);
                }

                // All seven names must be non-empty or none are stored, and the call still
                // succeeds either way.
                if (list.All(n => n is { Length: > 0 }))
                {
                    for (int i = 0; i < CoinKinds; i++)
                    {
                        strings[$"{PorAmigaText.CoinListKey}{i}"] = list[i]!;
                    }
                }
            }

            // The thirteen end-game lines are likewise all or nothing, keyed EndGame.Line0 to
            // EndGame.Line12.
            string?[] endLines = EndLinePeas.Select(EndLine).ToArray();
            if (endLines.All(l => l is { Length: > 0 }))
            {
                for (int i = 0; i < endLines.Length; i++)
                {
                    strings[$"{PorAmigaText.EndLineKey}{i}"] = endLines[i]!;
                }
            }

            // Credits are optional. When present, the shared pen is stored, and each person yields
            // Creation.Developer.N for the name and Creation.Developer.N.M for each line below it.
            if (ReadDevelopers(program, hunks, relocs) is { } developers)
            {
                pens[PorAmigaText.DeveloperPen] = developers.Pen;
                for (int person = 0; person < developers.People.Count; person++)
                {
                    strings[$"{PorAmigaText.DeveloperKey}{person}"] = developers.People[person].Name;
                    for (int drivenBy = 0; drivenBy < developers.People[person].DrivenBy.Count; drivenBy++)
                    {
                        strings[$"{PorAmigaText.DeveloperKey}{person}.{drivenBy}"] = developers.People[person].DrivenBy[drivenBy];
                    }
                }
            }

            return new PorAmigaText.Calls(pens, strings);
        }
        catch (DaxFormatException)
        {
            return null;
        }
    }

    /// <summary>Reads the creation screen's developer credits from code hunk
    /// 10: for each person a name and the lines drawn below it, all in one
    /// pen, each line shown for <see cref="DeveloperTicks"/> ticks.</summary>
    private static (int Pen, List<(string Name, List<string> DrivenBy)> People)? ReadDevelopers(byte[] program, IReadOnlyList<AmigaHunk> hunks, HashSet<AmigaReloc> relocs)
    {
        // Hunk 10 must exist, carry data and be at least 9014 bytes, so the fixed word at 9010 is
        // readable.
        if (hunks.Count <= 10 || hunks[10].DataOffset is not int codeBase || hunks[10].Size < 9014)
        {
            return null;
        }

        // A view of hunk 10 alone, so the local Word works in hunk offsets.
        ReadOnlyMemory<byte> code = new(program, codeBase, hunks[10].Size);

        // Returns -1 for offsets outside the hunk. That value never equals a sought opcode, so a
        // short read just fails the match.
        int Word(int at)
        {
            if (at < 0 || at + 2 > code.Length)
            {
                return -1;
            }

            return BinaryPrimitives.ReadUInt16BigEndian(code.Span[at..]);
        }

        (int Target, int Offset)? Reloc(int hunk, int at)
        {
            // The raw offset is returned without checking it against the target hunk; StringAt
            // performs that check itself.
            foreach (AmigaReloc reloc in relocs)
            {
                if (reloc.Hunk == hunk && reloc.Offset == at && hunks[hunk].DataOffset is int dataOffset)
                {
                    return (reloc.Target, (int)BinaryPrimitives.ReadUInt32BigEndian(program.AsSpan(dataOffset + at)));
                }
            }

            return null;
        }

        // A jsr (pc) to a jmp stub whose relocated target is hunk:offset.
        bool CallsTo(int at, int hunk, int offset)
        {
            if (Word(at) != 0x4EBA)
            {
                return false;
            }

            // The 16-bit displacement is signed and counted from the word after the opcode, e.g.
            // 0x4EBA 0x0100 at 200 reaches a stub at 458.
            int stub = at + 2 + (short)Word(at + 2);
            // The stub must be a six-byte 0x4EF9 jmp whose absolute operand is relocated to the
            // wanted hunk and offset.
            if (stub >= 0 && stub + 6 <= code.Length && Word(stub) == 0x4EF9)
            {
                return Reloc(10, stub + 2) is { } target && target.Target == hunk && target.Offset == offset;
            }

            return false;
        }

        // A pea of a printable, zero-terminated string.
        string? StringAt(int at)
        {
            // Requires 0x4879 and a relocated operand whose offset lies inside its target hunk.
            if (Word(at) != 0x4879 || Reloc(10, at + 2) is not { } target
                || hunks[target.Target].DataOffset is not int dataOffset
                || target.Offset < 0 || target.Offset >= hunks[target.Target].Size)
            {
                return null;
            }

            ReadOnlySpan<byte> text = program.AsSpan(dataOffset + target.Offset, hunks[target.Target].Size - target.Offset);
            int end = text.IndexOf((byte)0);
            // Unlike ReadStringAt, this has no length cap and no joined space: the text runs to
            // the hunk's end and must be non-empty printable ASCII.
            if (end <= 0 || text[..end].IndexOfAnyExceptInRange((byte)32, (byte)126) >= 0)
            {
                return null;
            }

            return Encoding.Latin1.GetString(text[..end]);
        }

        // The word at 9010 marks the end of the credit run, and the loop must land on it exactly.
        if (BinaryPrimitives.ReadUInt16BigEndian(code.Span[9010..]) != 0x7E00)
        {
            return null;
        }

        int pen = -1;
        var people = new List<(string Name, List<string> DrivenBy)>();
        // Each pass reads one person's block starting at at, then jumps to the block's branch
        // target.
        int at = 8520;
        for (; at < 9010;)
        {
            // A block opens with 0x2F0B and a push of the name, then a call to hunk 0 offset 2008
            // at +8, then 0x504F and 0x4A80. At +16 comes a word with high byte 0x66 whose nonzero
            // low byte is a signed displacement.
            string? name = Word(at) == 0x2F0B ? StringAt(at + 2) : null;
            if (name is null || !CallsTo(at + 8, 0, 2008) || Word(at + 12) != 0x504F || Word(at + 14) != 0x4A80
                || (Word(at + 16) & 0xFF00) != 0x6600 || (Word(at + 16) & 0xFF) == 0)
            {
                return null;
            }

            // The displacement counts from at + 18, where the credit lines start; e.g. a block at
            // 8520 with byte 64 sets next to 8602.
            int next = at + 18 + (sbyte)(Word(at + 16) & 0xFF);
            int line = at + 18;
            var drivenBy = new List<string>();
            // Each credit line is 28 bytes: the string push, a push of the pen word at +8, a push
            // of 0x0018, 0x42A7, a call to hunk 25 offset 3132, a push of DeveloperTicks and a
            // call to hunk 36 offset 0.
            for (; Word(line) == 0x4879; line += 28)
            {
                string? text = StringAt(line);
                if (text is null || Word(line + 6) != 0x4878 || Word(line + 10) != 0x4878 || Word(line + 12) != 0x0018
                    || Word(line + 14) != 0x42A7 || !CallsTo(line + 16, 25, 3132) || Word(line + 20) != 0x4878
                    || Word(line + 22) != DeveloperTicks || !CallsTo(line + 24, 36, 0))
                {
                    return null;
                }

                // The first line fixes the pen, and every later line of any person must push the
                // same value.
                if (pen >= 0 && Word(line + 8) != pen)
                {
                    return null;
                }

                pen = Word(line + 8);
                drivenBy.Add(text);
            }

            // After the lines come a call to hunk 19 offset 22696 and 0x4FEF, and the branch must
            // land right after them. With two lines from 8520, the lines end at 8594, so next must
            // be 8602.
            if (drivenBy.Count == 0 || !CallsTo(line, 19, 22696) || Word(line + 4) != 0x4FEF || line + 8 != next)
            {
                return null;
            }

            people.Add((name, drivenBy));
            at = next;
        }

        // The blocks must cover 8520 to 9010 with no gap, and the pen must be 16 to 30.
        if (at != 9010 || pen < 16 || pen > 30)
        {
            return null;
        }

        return (pen, people);
    }

    /// <summary>
    /// Pens holds 16 entries and Highlight holds three; Row24 holds the colour index and value
    /// pairs from the copper pokes.
    /// </summary>
    public sealed record Setup(string FontName, int YSize, int[] Pens, byte[] InterfaceRgb, int[] Highlight, int[] Row24);

    /// <summary>
    /// Pens and Strings are keyed by the constants above, with numbered suffixes for the party
    /// menu, coins, end-game lines and developer credits.
    /// </summary>
    public sealed record Calls(IReadOnlyDictionary<string, int> Pens, IReadOnlyDictionary<string, string> Strings);
}
