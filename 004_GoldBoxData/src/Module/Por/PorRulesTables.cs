/*
 * Converts the rules tables held in a data segment image into typed rules documents and converts
 * those documents back into bytes. Decode reads each table at the offset named in a
 * PorProgramOffsets record, with table sizes taken from a rules profile; the combat map is the
 * exception and is read at the fixed PorCombatTables addresses. Write saves the decoded documents
 * as JSON. Load goes the other way: it calls Read to deserialize the module's rules files, checks
 * that every required file is present and that each one names the module's profile, then calls
 * Apply. Apply runs Encode on each document to get a sorted map from DS offset to byte, copies
 * those bytes into a copy of the image, and returns the copy together with updated offsets.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using GoldBox.Data.Por;

namespace GoldBox.Data.Module.Por;

/// <summary>
/// Decode the data segment's rules tables into rules JSON documents, and
/// encode them back. The encoding is a strict inverse of the decoding:
/// each document maps to an exact set of data segment cells.
/// </summary>
public static class PorRulesTables
{
    /// <summary>
    /// Decode the offset tables from a DS image. Null if the revision
    /// does not map them or the image does not hold them.
    /// </summary>
    public static PorRulesSet? Decode(byte[] ds, PorProgramOffsets o, string profile = "por-1.3")
    {
        // All seven offsets must be mapped, or the method returns null before it reads any byte.
        // The combat map does not depend on this record, because it is read at fixed addresses.
        if (o.Spells is not { } sp || o.Experience is not { } xp ||
            o.LevelStats is not { } ls || o.TurnUndead is not { } tu ||
            o.AiSteps is not { } ai || o.RandomItems is not { } ri ||
            o.TempleNames is not { } tn)
            return null;
        // Every decoder reads inside this try, so an offset that runs past the image gives null
        // rather than a partly filled set.
        try
        {
            // This call runs before the decoders and inside the try, so any of the three caught
            // exception kinds it raises also makes Decode return null.
            PorCombatTables.Load(ds, null);
            return new PorRulesSet
            {
                Spells = DecodeSpells(ds, sp, profile),
                Experience = DecodeExperience(ds, xp, profile),
                LevelStats = DecodeLevelStats(ds, ls, profile),
                TurnUndead = DecodeTurnUndead(ds, tu, profile),
                AiSteps = DecodeAiSteps(ds, ai, profile),
                RandomItems = DecodeRandomItems(ds, ri, profile),
                Temple = DecodeTemple(ds, tn, profile),
                CombatMap = DecodeCombatMap(ds, profile),
            };
        }
        catch (Exception e) when (e is FormatException or ArgumentOutOfRangeException or IndexOutOfRangeException)
        {
            // Calls to AsSpan past the end throw ArgumentOutOfRangeException, and direct indexing
            // throws IndexOutOfRangeException. DecodeTemple throws FormatException when a length
            // byte is too large. Exceptions of any other type are not caught and propagate.
            return null;
        }
    }

    static int U8(byte[] ds, int off) => ds[off];
    /// <summary>
    /// Reads the byte as two's complement, so 0xFF gives -1 and 0x7F gives 127.
    /// </summary>
    static int S8(byte[] ds, int off) => unchecked((sbyte)ds[off]);
    /// <summary>
    /// Returns n consecutive unsigned bytes starting at off. Every table decoder builds its rows
    /// from this helper or its signed twin.
    /// </summary>
    static int[] U8s(byte[] ds, int off, int n) => Enumerable.Range(0, n).Select(i => (int)ds[off + i]).ToArray();
    static int[] S8s(byte[] ds, int off, int n) => Enumerable.Range(0, n).Select(i => (int)unchecked((sbyte)ds[off + i])).ToArray();
    /// <summary>
    /// Little endian: the bytes 0x34 then 0x12 read as 0x1234.
    /// </summary>
    static int U16(byte[] ds, int off) => BinaryPrimitives.ReadUInt16LittleEndian(ds.AsSpan(off));

    // Sections 4.1-4.8. Each decoder reads one fixed layout.

    /// <summary>Spell records of 16 bytes (4.1).</summary>
    public static SpellsDocument DecodeSpells(byte[] ds, int b, string profile) => new()
    {
        Profile = profile,
        DsOffset = b,
        Spells = Enumerable.Range(1, PorRulesProfiles.ForRules(profile).SpellCount).Select(id =>
        {
            // Ids start at 1 and record id begins at b + 16 * id, so spell 1 occupies b+16..b+31.
            // The 16 bytes at b itself are never read or written.
            int[] f = U8s(ds, b + 16 * id, 16);
            return new SpellEntry
            {
                Id = id, CastClass = f[0], Level = f[1], RangeFixed = f[2], RangePerLevel = f[3],
                DurationFixed = f[4], DurationPerLevel = f[5], Area = f[6], Target = f[7],
                Save = f[8], SaveType = f[9], Effect = f[10], WhenCast = f[11], CastTime = f[12],
                AiPriority = f[13], Offensive = f[14], AiRadius = f[15],
            };
        }).ToList(),
        Source = StartExe,
    };

    /// <summary>8 classes x experienceLastLevel - 1 int32 values (4.2).</summary>
    public static ExperienceDocument DecodeExperience(byte[] ds, int b, string profile) =>
        DecodeExperience(ds, b, PorRulesProfiles.ForRules(profile));

    /// <summary>
    /// Reads levels 2 through ExperienceLastLevel as int32 values at b + stride * class + 4 *
    /// level. Level 2 therefore sits 8 bytes into each class row and is stored in array slot 0.
    /// Encode reverses this with 4 * (2 + i).
    /// </summary>
    static ExperienceDocument DecodeExperience(byte[] ds, int b, PorRulesProfile shape) => new()
    {
        Profile = shape.Name,
        DsOffset = b,
        Classes = Enumerable.Range(0, 8).Select(c => new ExperienceClass
        {
            Class = c,
            Levels = Span(2, shape.ExperienceLastLevel).Select(l =>
                BinaryPrimitives.ReadInt32LittleEndian(ds.AsSpan(b + shape.ExperienceStride * c + 4 * l))).ToArray(),
        }).ToList(),
        Source = StartExe,
    };

    /// <summary>
    /// The field order here is the byte order of every thief table. It must stay in step with the
    /// array overload below.
    /// </summary>
    static ThiefSkills Skills(int[] s) => new()
    {
        PickPockets = s[0], OpenLocks = s[1], FindTraps = s[2], MoveSilently = s[3],
        HideInShadows = s[4], HearNoise = s[5], ClimbWalls = s[6], ReadLanguages = s[7],
    };

    /// <summary>
    /// This is the inverse of the overload above. Encode relies on it to lay the eight skills out
    /// in the same byte order that was read.
    /// </summary>
    static int[] Skills(ThiefSkills s) => [
        s.PickPockets, s.OpenLocks, s.FindTraps, s.MoveSilently,
        s.HideInShadows, s.HearNoise, s.ClimbWalls, s.ReadLanguages,
    ];

    /// <summary>
    /// Both ends are inclusive: Span(2, 6) yields 2, 3, 4, 5, 6, which is five values.
    /// </summary>
    static IEnumerable<int> Span(int first, int last) => Enumerable.Range(first, last - first + 1);

    /// <summary>
    /// Levels 2 through 6 take three bytes each at b + 3 * level + 1, so level 2 reads b+7..b+9 and
    /// level 6 reads b+19..b+21.
    /// </summary>
    static SpellSlotTable Slots(byte[] ds, int b) => new()
    {
        DsOffset = b,
        Levels = Span(2, 6).Select(l => new SpellSlotLevel
        {
            Level = l,
            Slots = U8s(ds, b + 3 * l + 1, 3),
        }).ToList(),
    };

    /// <summary>Thac0, spell slots, saves and the three thief tables (section 4.3).</summary>
    public static LevelStatsDocument DecodeLevelStats(byte[] ds, LevelStatsOffsets o, string profile) =>
        DecodeLevelStats(ds, o.Thac0, o.ClericSlots, o.MageSlots,
            o.Saves, o.ThiefBase, o.ThiefRace, o.ThiefDex, profile);

    /// <summary>
    /// Cleric and mage slots are optional here. When an offset is null, the matching table in the
    /// document is null. The record's SpellTable offset is not read by this method.
    /// </summary>
    public static LevelStatsDocument DecodeLevelStats(byte[] ds,
        int thac0, int? clericSlots, int? mageSlots, int saves, int thiefBase, int thiefRace, int thiefDex, string profile)
    {
        // The profile fixes the level counts and strides, and EncodeLevelStats checks the same
        // values when it writes.
        PorRulesProfile shape = PorRulesProfiles.ForRules(profile);
        var o = (thac0, saves, thiefBase, thiefRace, thiefDex);
        return new LevelStatsDocument
        {
            Profile = profile,
            Thac0 = new Thac0Table
            {
                DsOffset = o.thac0,
                Classes = Enumerable.Range(0, 8).Select(c => new Thac0Class
                {
                    Class = c,
                    Levels = U8s(ds, o.thac0 + shape.Thac0Levels * c, shape.Thac0Levels),
                }).ToList(),
            },
            ClericSlots = clericSlots is {} ch ? Slots(ds, ch) : null,
            MageSlots = mageSlots is {} mg ? Slots(ds, mg) : null,
            Saves = new SaveTable
            {
                DsOffset = o.saves,
                Classes = Enumerable.Range(0, 8).Select(c => new SaveClass
                {
                    Class = c,
                    Levels = Span(1, shape.SaveLastLevel).Select(l =>
                    {
                        // Each save level is five bytes at saves + SaveStride * class + 5 * level,
                        // with levels counted from 1. Level 1 of class 0 is therefore
                        // saves+5..saves+9.
                        int[] v = U8s(ds, o.saves + shape.SaveStride * c + 5 * l, 5);
                        return new SaveLevel
                        {
                            Level = l, Paralyzation = v[0], Petrification = v[1],
                            RodStaffWand = v[2], Breath = v[3], Spell = v[4],
                        };
                    }).ToList(),
                }).ToList(),
            },
            ThiefBase = new ThiefLevelTable
            {
                DsOffset = o.thiefBase,
                Levels = Span(1, shape.ThiefLastLevel).Select(l => new ThiefLevel
                {
                    Level = l,
                    Skills = Skills(U8s(ds, o.thiefBase + 8 * l + 1, 8)),
                }).ToList(),
            },
            ThiefRace = new ThiefRaceTable
            {
                DsOffset = o.thiefRace,
                Races = Span(1, 7).Select(r => new ThiefRace
                {
                    Race = r,
                    Skills = Skills(S8s(ds, o.thiefRace + 8 * r + 1, 8)),
                }).ToList(),
            },
            ThiefDex = new ThiefDexTable
            {
                DsOffset = o.thiefDex,
                Dexterity = Span(9, 18).Select(d =>
                {
                    // Dexterity 9 through 18 is read as five signed bytes at thiefDex + 5 * d + 1,
                    // so dexterity 9 starts at thiefDex+46 and 18 at thiefDex+91.
                    int[] v = S8s(ds, o.thiefDex + 5 * d + 1, 5);
                    return new ThiefDex
                    {
                        Dexterity = d, PickPockets = v[0], OpenLocks = v[1],
                        FindTraps = v[2], MoveSilently = v[3], HideInShadows = v[4],
                    };
                }).ToList(),
            },
            Source = StartExe,
        };
    }

    /// <summary>The undead turning matrix, 10x10 signed bytes (4.4).</summary>
    public static TurnUndeadDocument DecodeTurnUndead(byte[] ds, int b, string profile) => new()
    {
        Profile = profile,
        DsOffset = b,
        Rows = Span(1, 10).Select(r => new TurnUndeadRow
        {
            Row = r,
            Columns = S8s(ds, b + 10 * r + 1, 10),
        }).ToList(),
        Source = StartExe,
    };

    /// <summary>The AI step attempt counts, six rows of five (4.5).</summary>
    public static AiStepsDocument DecodeAiSteps(byte[] ds, int b, string profile) => new()
    {
        Profile = profile,
        DsOffset = b,
        Rows = Span(1, 6).Select(r => new AiStepRow
        {
            Row = r,
            Attempts = U8s(ds, b + 5 * r + 1, 5),
        }).ToList(),
        Source = StartExe,
    };

    /// <summary>The random item generator table, stride 8 words (4.6).</summary>
    public static RandomItemsDocument DecodeRandomItems(byte[] ds, int b, string profile) => new()
    {
        Profile = profile,
        DsOffset = b,
        // Entries are stride 8 words: Magic is 1 + 8k, then workup words 3,2,1,Weight,Value
        // and properties 1-3.
        Items = Enumerable.Range(0, 19).Select(k =>
        {
            // n is a word index, not a byte offset. Entry k covers words n..n+7, which are bytes b
            // + 2n through b + 2n + 15. k = 0 gives n = 1 (bytes b+2..b+17), and k = 18 gives n =
            // 145. Magic keeps n so that Encode can recompute the position.
            int n = 1 + 8 * k;
            // Field f of the entry is the word at index n + f, which is byte b + 2 * (n + f).
            int Word(int f) => U16(ds, b + 2 * (n + f));
            return new RandomItemEntry
            {
                Magic = n, Word3 = Word(0), Word2 = Word(1), Word1 = Word(2), Weight = Word(3), Value = Word(4),
                Props = [Word(5), Word(6), Word(7)],
            };
        }).ToList(),
        Source = StartExe,
    };

    /// <summary>The healing city names (4.8): a length byte and 40 name bytes each.</summary>
    public static TempleDocument DecodeTemple(byte[] ds, int b, string profile) => new()
    {
        Profile = profile,
        DsOffset = b,
        Heals = Span(1, 10).Select(k =>
        {
            // Heal k, counted from 1 to 10, is a 41-byte record: one length byte and a 40-byte
            // name field. Heal 1 starts at b+41.
            int a = b + 41 * k;
            int len = ds[a];
            // A length over 40 would run the name into the next record. The FormatException is
            // caught by Decode, which then returns null.
            if (len > 40) throw new FormatException($"temple name {k}: length {len}");
            // The padding is the rest of the 40-byte field after the name. A 7-byte name leaves 33
            // padding bytes.
            Span<byte> padding = ds.AsSpan(a + 1 + len, 40 - len);
            return new TempleEntry
            {
                Index = k,
                Name = Encoding.Latin1.GetString(ds, a + 1, len),
                // Null when every padding byte is zero.
                Padding = padding.ContainsAnyExcept((byte)0) ? padding.ToArray() : null,
            };
        }).ToList(),
        Source = StartExe,
    };

    /// <summary>
    /// Reads rows * cols bytes row by row starting at off. Signed is stored in the document so that
    /// EncodeCombatMap can demand the same signedness back.
    /// </summary>
    static ByteGrid Grid(byte[] ds, int off, int rows, int cols, bool signed) => new()
    {
        DsOffset = off,
        Signed = signed,
        Rows = Enumerable.Range(0, rows).Select(r =>
            signed ? S8s(ds, off + cols * r, cols) : U8s(ds, off + cols * r, cols)).ToList(),
    };

    /// <summary>The combat map segment: terrain table, icon cells, placement arrays (4.7).</summary>
    public static CombatMapDocument DecodeCombatMap(byte[] ds, string profile) => new()
    {
        Profile = profile,
        Terrain = new TerrainTable
        {
            DsOffset = PorCombatTables.Terrain,
            Entries = Enumerable.Range(0, 64).Select(t =>
            {
                // There are 64 terrain types, each a 4-byte record at Terrain + 4 * t.
                int[] v = U8s(ds, PorCombatTables.Terrain + 4 * t, 4);
                return new TerrainEntry { Terrain = t, MoveCost = v[0], SightHeight = v[1], BlockingHeight = v[2], Tile = v[3] };
            }).ToList(),
        },
        IconCells = new IconCellTable
        {
            DsOffset = PorCombatTables.IconDelta, // sizes 1-7
            Sizes = Span(1, 7).Select(s => new IconSize
            {
                Size = s,
                Cells = Enumerable.Range(0, 4).Select(c => new CellDelta
                {
                    Dx = S8(ds, PorCombatTables.IconDelta + 8 * s + 2 * c),
                    Dy = S8(ds, PorCombatTables.IconDelta + 8 * s + 2 * c + 1),
                }).ToList(),
            }).ToList(),
        },
        Placement = new PlacementTables
        {
            RingDirection = Grid(ds, PorCombatTables.RingDir, 4, 4, false),
            RingStart = Grid(ds, PorCombatTables.RingStart, 4, 4, false),
            QuadDirection = Grid(ds, PorCombatTables.QuadDir, 1, 4, false),
            StartQuadX = Grid(ds, PorCombatTables.StartQuadX, 2, 4, true),
            StartQuadY = Grid(ds, PorCombatTables.StartQuadY, 2, 4, true),
            RowBand = Grid(ds, PorCombatTables.RowBand, 5, 12, true),
        },
        Source = StartExe,
    };

    /// <summary>The data segment cells a single rules document owns, keyed by DS offset. The inverse
    /// of the decode above; any count or range mismatch throws.</summary>
    public static SortedDictionary<int, byte> Encode(IRulesDocument doc)
    {
        // The file name is used only to prefix error messages. The switch also rejects any other
        // IRulesDocument type before a byte is written.
        string file = doc switch
        {
            SpellsDocument => "rules/spells.json",
            ExperienceDocument => "rules/experience.json",
            LevelStatsDocument => "rules/levelStats.json",
            TurnUndeadDocument => "rules/turnUndead.json",
            AiStepsDocument => "rules/aiSteps.json",
            RandomItemsDocument => "rules/randomItems.json",
            TempleDocument => "rules/temple.json",
            CombatMapDocument => "rules/combatMap.json",
            _ => throw new ArgumentException("not a rules document: " + doc.GetType().Name, nameof(doc)),
        };
        // Cells records every byte this document owns. Put refuses a second write to any offset,
        // so duplicate ids, rows or levels throw instead of overwriting.
        var w = new Cells(file);
        switch (doc)
        {
            case SpellsDocument s:
            {
                int n = PorRulesProfiles.ForRules(s.Profile).SpellCount;
                // The count check, the range check on each id and the refusal of repeated offsets
                // together mean each id from 1 to n appears exactly once.
                w.Count("spells", s.Spells.Count, n);
                foreach (SpellEntry e in s.Spells)
                {
                    w.Range("spell id", e.Id, 1, n);
                    w.U8s(s.DsOffset + 16 * e.Id,
                        [e.CastClass, e.Level, e.RangeFixed, e.RangePerLevel, e.DurationFixed, e.DurationPerLevel,
                         e.Area, e.Target, e.Save, e.SaveType, e.Effect, e.WhenCast, e.CastTime, e.AiPriority,
                         e.Offensive, e.AiRadius], $"spell {e.Id}");
                }
                break;
            }
            case ExperienceDocument x:
            {
                PorRulesProfile shape = PorRulesProfiles.ForRules(x.Profile);
                w.Count("classes", x.Classes.Count, 8);
                foreach (ExperienceClass c in x.Classes)
                {
                    w.Range("class", c.Class, 0, 7);
                    // Levels run from 2 to ExperienceLastLevel, so the array holds
                    // ExperienceLastLevel - 1 values.
                    w.Count($"class {c.Class} levels", c.Levels.Length, shape.ExperienceLastLevel - 2 + 1);
                    // I32 has no range check, because any int fits in four bytes, negative values
                    // included.
                    for (int i = 0; i < c.Levels.Length; i++)
                        w.I32(x.DsOffset + shape.ExperienceStride * c.Class + 4 * (2 + i), c.Levels[i]);
                }
                break;
            }
            case LevelStatsDocument l:
                EncodeLevelStats(w, l);
                break;
            case TurnUndeadDocument t:
                w.Count("rows", t.Rows.Count, 10);
                foreach (TurnUndeadRow r in t.Rows)
                {
                    w.Range("row", r.Row, 1, 10);
                    w.Count($"row {r.Row} columns", r.Columns.Length, 10);
                    // The row position mirrors DecodeTurnUndead: row r starts at DsOffset + 10 * r
                    // + 1.
                    w.S8s(t.DsOffset + 10 * r.Row + 1, r.Columns, $"row {r.Row}");
                }
                break;
            case AiStepsDocument a:
                w.Count("rows", a.Rows.Count, 6);
                foreach (AiStepRow r in a.Rows)
                {
                    w.Range("row", r.Row, 1, 6);
                    w.Count($"row {r.Row} attempts", r.Attempts.Length, 5);
                    // Row r's five attempt bytes start at DsOffset + 5 * r + 1, the same place
                    // DecodeAiSteps reads them.
                    w.U8s(a.DsOffset + 5 * r.Row + 1, r.Attempts, $"row {r.Row}");
                }
                break;
            case RandomItemsDocument i:
                w.Count("items", i.Items.Count, 19);
                foreach (RandomItemEntry v in i.Items)
                {
                    // Magic must be 1 + 8k with k from 0 to 18. For example, 9 passes with k = 1,
                    // while 10 and 153 are rejected.
                    if (v.Magic < 1 || (v.Magic - 1) % 8 != 0 || (v.Magic - 1) / 8 >= 19)
                        throw w.Error($"magic {v.Magic} is not 1 + 8k with k < {19}");
                    w.Count($"item {v.Magic} props", v.Props.Length, 3);
                    // The words go out in the order the decoder read them: Word3, Word2, Word1,
                    // Weight, Value, then the three props.
                    int[] words = [v.Word3, v.Word2, v.Word1, v.Weight, v.Value, .. v.Props];
                    // Word k is written at DsOffset + 2 * (Magic + k), which is the inverse of
                    // Word(f) in DecodeRandomItems.
                    for (int k = 0; k < words.Length; k++) w.U16(i.DsOffset + 2 * (v.Magic + k), words[k]);
                }
                break;
            case TempleDocument h:
                w.Count("heals", h.Heals.Count, 10);
                foreach (TempleEntry e in h.Heals)
                {
                    w.Range("heal index", e.Index, 1, 10);
                    // Latin1 encodes one byte per character, so the length of the byte array is
                    // the value stored in the length byte.
                    byte[] name = Encoding.Latin1.GetBytes(e.Name);
                    const int field = 40;
                    if (name.Length > field) throw w.Error($"heal {e.Index}: name longer than {field}");
                    // A null Padding means the decoder found only zeros, so zeros are rebuilt
                    // here. An explicit Padding must fill the field exactly, for example 33 bytes
                    // after a 7-byte name.
                    byte[] padding = e.Padding ?? new byte[field - name.Length];
                    if (name.Length + padding.Length != field)
                        throw w.Error($"heal {e.Index}: name + padding is {name.Length + padding.Length} bytes, not {field}");
                    // Same 41-byte record layout as DecodeTemple. The length byte, then the name,
                    // then the padding fill bytes at+0 through at+40.
                    int at = h.DsOffset + 41 * e.Index;
                    w.Put(at, (byte)name.Length);
                    for (int k = 0; k < name.Length; k++) w.Put(at + 1 + k, name[k]);
                    for (int k = 0; k < padding.Length; k++) w.Put(at + 1 + name.Length + k, padding[k]);
                }
                break;
            case CombatMapDocument m:
                EncodeCombatMap(w, m);
                break;
        }
        return w.Bytes;
    }

    /// <summary>
    /// Collects the cells of one document. Every writer goes through Put, and every error message
    /// is prefixed with the document's file name.
    /// </summary>
    sealed class Cells(string file)
    {
        public SortedDictionary<int, byte> Bytes { get; } = [];
        public RulesTablesException Error(string what) => new($"{file}: {what}");
        public void Count(string what, int have, int want)
        { if (have != want) throw Error($"{what}: {have}, expected {want}"); }
        public void Range(string what, int v, int lo, int hi)
        { if (v < lo || v > hi) throw Error($"{what} {v} outside {lo}..{hi}"); }
        public void Put(int off, byte b)
        { if (off < 0 || !Bytes.TryAdd(off, b)) throw Error($"DS:{off:X4} written twice (a row or entry repeated?)"); }
        public void U8s(int off, int[] v, string what)
        {
            // Values must fit 0..255. A single bad value throws, and the partly filled Cells is
            // then discarded together with the exception.
            for (int k = 0; k < v.Length; k++) { Range($"{what} value {k}", v[k], 0, 255); Put(off + k, (byte)v[k]); }
        }
        public void S8s(int off, int[] v, string what)
        {
            // Accepts -128..127 and stores the two's complement byte, so -1 becomes 0xFF. This
            // mirrors S8s in the decoder.
            for (int k = 0; k < v.Length; k++) { Range($"{what} value {k}", v[k], -128, 127); Put(off + k, unchecked((byte)(sbyte)v[k])); }
        }
        /// <summary>
        /// Little endian, low byte first: 0x1234 puts 0x34 at off and 0x12 at off+1.
        /// </summary>
        public void U16(int off, int v) { Range($"word at DS:{off:X4}", v, 0, 65535); Put(off, (byte)v); Put(off + 1, (byte)(v >> 8)); }
        /// <summary>
        /// Writes the four bytes least significant first, matching ReadInt32LittleEndian. For
        /// example, -1 gives four 0xFF bytes.
        /// </summary>
        public void I32(int off, int v) { for (int k = 0; k < 4; k++) Put(off + k, (byte)(v >> (8 * k))); }
    }

    /// <summary>
    /// Mirrors DecodeLevelStats table by table. Counts and level ranges come from the same profile
    /// that the document names.
    /// </summary>
    static void EncodeLevelStats(Cells w, LevelStatsDocument l)
    {
        PorRulesProfile shape = PorRulesProfiles.ForRules(l.Profile);
        w.Count("thac0 classes", l.Thac0.Classes.Count, 8);
        foreach (Thac0Class c in l.Thac0.Classes)
        {
            w.Range("thac0 class", c.Class, 0, 7);
            w.Count($"thac0 class {c.Class} levels", c.Levels.Length, shape.Thac0Levels);
            w.U8s(l.Thac0.DsOffset + shape.Thac0Levels * c.Class, c.Levels, $"thac0 class {c.Class}");
        }
        // A null slot table is skipped and writes no cells, which matches the optional offsets
        // accepted by DecodeLevelStats.
        foreach ((string name, SpellSlotTable? slots) in new[] { ("clericSlots", l.ClericSlots), ("mageSlots", l.MageSlots) })
        {
            if (slots is not {} s) continue;
            // Five levels, 2 through 6, with three slot bytes each at DsOffset + 3 * level + 1.
            w.Count(name, s.Levels.Count, 5);
            foreach (SpellSlotLevel e in s.Levels)
            {
                w.Range(name + " level", e.Level, 2, 6);
                w.Count($"{name} level {e.Level}", e.Slots.Length, 3);
                w.U8s(s.DsOffset + 3 * e.Level + 1, e.Slots, $"{name} level {e.Level}");
            }
        }
        w.Count("save classes", l.Saves.Classes.Count, 8);
        foreach (SaveClass c in l.Saves.Classes)
        {
            w.Range("save class", c.Class, 0, 7);
            // Levels run from 1 to SaveLastLevel, so a class holds SaveLastLevel entries.
            w.Count($"save class {c.Class} levels", c.Levels.Count, shape.SaveLastLevel - 1 + 1);
            foreach (SaveLevel e in c.Levels)
            {
                w.Range("save level", e.Level, 1, shape.SaveLastLevel);
                w.U8s(l.Saves.DsOffset + shape.SaveStride * c.Class + 5 * e.Level,
                    [e.Paralyzation, e.Petrification, e.RodStaffWand, e.Breath, e.Spell],
                    $"saves class {c.Class} level {e.Level}");
            }
        }
        w.Count("thief levels", l.ThiefBase.Levels.Count, shape.ThiefLastLevel - 1 + 1);
        foreach (ThiefLevel e in l.ThiefBase.Levels)
        {
            w.Range("thief level", e.Level, 1, shape.ThiefLastLevel);
            w.U8s(l.ThiefBase.DsOffset + 8 * e.Level + 1, Skills(e.Skills), $"thief level {e.Level}");
        }
        w.Count("thief races", l.ThiefRace.Races.Count, 7);
        foreach (ThiefRace r in l.ThiefRace.Races)
        {
            w.Range("thief race", r.Race, 1, 7);
            // Race modifiers are signed, so negative adjustments pass the range check and are
            // stored as two's complement.
            w.S8s(l.ThiefRace.DsOffset + 8 * r.Race + 1, Skills(r.Skills), $"thief race {r.Race}");
        }
        w.Count("thief dexterity", l.ThiefDex.Dexterity.Count, 10);
        foreach (ThiefDex e in l.ThiefDex.Dexterity)
        {
            w.Range("dexterity", e.Dexterity, 9, 18);
            w.S8s(l.ThiefDex.DsOffset + 5 * e.Dexterity + 1,
                [e.PickPockets, e.OpenLocks, e.FindTraps, e.MoveSilently, e.HideInShadows],
                $"dexterity {e.Dexterity}");
        }
    }

    /// <summary>
    /// Unlike the other tables, the combat map offsets in the document are checked against the
    /// PorCombatTables addresses and cannot be moved.
    /// </summary>
    static void EncodeCombatMap(Cells w, CombatMapDocument m)
    {
        // Anchor check: the engine reads these tables at fixed addresses, so a
        // document naming other offsets is a different layout.
        void Fixed(string name, int have, int want)
        { if (have != want) throw w.Error($"{name} at DS:{have:X4}: the engine reads it at DS:{want:X4} (v1.3)"); }
        // Checks the signedness flag, the row count and each row's length before writing the grid
        // row by row from its DsOffset.
        void Grid(string name, ByteGrid g, int rows, int cols, bool signed)
        {
            if (g.Signed != signed) throw w.Error($"{name}: signed must be {signed}");
            w.Count($"{name} rows", g.Rows.Count, rows);
            for (int r = 0; r < rows; r++)
            {
                w.Count($"{name} row {r}", g.Rows[r].Length, cols);
                if (signed) w.S8s(g.DsOffset + cols * r, g.Rows[r], $"{name} row {r}");
                else w.U8s(g.DsOffset + cols * r, g.Rows[r], $"{name} row {r}");
            }
        }
        // Each table's offset is checked before any combat map cell is written.
        Fixed("terrain", m.Terrain.DsOffset, PorCombatTables.Terrain);
        Fixed("iconCells", m.IconCells.DsOffset, PorCombatTables.IconDelta);
        PlacementTables p = m.Placement;
        Fixed("ringDirection", p.RingDirection.DsOffset, PorCombatTables.RingDir);
        Fixed("ringStart", p.RingStart.DsOffset, PorCombatTables.RingStart);
        Fixed("quadDirection", p.QuadDirection.DsOffset, PorCombatTables.QuadDir);
        Fixed("startQuadX", p.StartQuadX.DsOffset, PorCombatTables.StartQuadX);
        Fixed("startQuadY", p.StartQuadY.DsOffset, PorCombatTables.StartQuadY);
        Fixed("rowBand", p.RowBand.DsOffset, PorCombatTables.RowBand);
        w.Count("terrain entries", m.Terrain.Entries.Count, 64);
        foreach (TerrainEntry e in m.Terrain.Entries)
        {
            w.Range("terrain", e.Terrain, 0, 63);
            w.U8s(m.Terrain.DsOffset + 4 * e.Terrain, [e.MoveCost, e.SightHeight, e.BlockingHeight, e.Tile], $"terrain {e.Terrain}");
        }
        w.Count("icon sizes", m.IconCells.Sizes.Count, 7);
        foreach (IconSize s in m.IconCells.Sizes)
        {
            w.Range("icon size", s.Size, 1, 7);
            w.Count($"icon size {s.Size} cells", s.Cells.Count, 4);
            // The four cells are flattened into Dx, Dy pairs, which gives the 8 signed bytes at
            // IconDelta + 8 * size that DecodeCombatMap reads.
            w.S8s(m.IconCells.DsOffset + 8 * s.Size,
                s.Cells.SelectMany(c => new[] { c.Dx, c.Dy }).ToArray(), $"icon size {s.Size}");
        }
        Grid("ringDirection", p.RingDirection, 4, 4, false);
        Grid("ringStart", p.RingStart, 4, 4, false);
        Grid("quadDirection", p.QuadDirection, 1, 4, false);
        Grid("startQuadX", p.StartQuadX, 2, 4, true);
        Grid("startQuadY", p.StartQuadY, 2, 4, true);
        Grid("rowBand", p.RowBand, 5, 12, true);
    }

    /// <summary>
    /// Splice the present documents back into a copy of the data segment
    /// image and emit the offset record the patch needs.
    /// </summary>
    public static (byte[] Ds, PorProgramOffsets Offsets) Apply(byte[] ds, PorProgramOffsets o, PorRulesSet set)
    {
        // The caller's array is left as it was; only the copy is changed.
        byte[] image = ds.ToArray();
        var owner = new Dictionary<int, string>();
        // Each present document is encoded separately, and the ownership map then checks for
        // overlaps across all documents.
        foreach ((string file, IRulesDocument doc) in set.Present())
            foreach ((int off, byte v) in Encode(doc))
            {
                // A cell past the end of the image throws instead of growing the array.
                if (off >= image.Length)
                    throw new RulesTablesException($"{file}: DS:{off:X4} is past the data segment ({image.Length} bytes)");
                // The first document to claim a byte keeps it. A second claimant throws and the
                // message names both files, so overlapping tables never silently overwrite each
                // other.
                if (!owner.TryAdd(off, file))
                    throw new RulesTablesException($"{file}: DS:{off:X4} is also owned by {owner[off]}");
                image[off] = v;
            }

        // A present spells document sets the offset; otherwise the program's existing spell offset
        // is kept.
        int? spells = set.Spells?.DsOffset ?? o.Spells;
        LevelStatsOffsets? ls = o.LevelStats;
        if (set.LevelStats is {} s)
        {
            // The spell table base comes from the existing level stats offsets, or else from the
            // spells offset. If neither exists, the method throws.
            int sp = ls?.SpellTable ?? spells ?? throw new RulesTablesException("rules/levelStats.json: no spell table offset (needs rules/spells.json)");
            // Rebuilding the record requires both slot tables, even though decode and encode allow
            // them to be null. SpellTable prefers a present spells document over sp.
            ls = new LevelStatsOffsets
            {
                Thac0 = s.Thac0.DsOffset,
                ClericSlots = (s.ClericSlots ?? throw new RulesTablesException("levelStats.json: no clericSlots")).DsOffset,
                SpellTable = set.Spells?.DsOffset ?? sp,
                MageSlots = (s.MageSlots ?? throw new RulesTablesException("levelStats.json: no mageSlots")).DsOffset,
                Saves = s.Saves.DsOffset, ThiefBase = s.ThiefBase.DsOffset,
                ThiefRace = s.ThiefRace.DsOffset, ThiefDex = s.ThiefDex.DsOffset,
            };
        }
        else if (ls is not null && set.Spells is not null)
        {
            // Keep the stats offsets but retarget the spell base.
            ls = ls with { SpellTable = set.Spells.DsOffset };
        }

        // The with expression copies o and changes only the rules offsets. For each one, a present
        // document's offset wins and the old value is kept otherwise.
        return (image, o with
        {
            Spells = spells,
            Experience = set.Experience?.DsOffset ?? o.Experience,
            LevelStats = ls,
            TurnUndead = set.TurnUndead?.DsOffset ?? o.TurnUndead,
            AiSteps = set.AiSteps?.DsOffset ?? o.AiSteps,
            RandomItems = set.RandomItems?.DsOffset ?? o.RandomItems,
            TempleNames = set.Temple?.DsOffset ?? o.TempleNames,
        });
    }

    /// <summary>The rules files and the document type each one holds.</summary>
    public static readonly IReadOnlyList<(string File, Type Document)> Files = [
        ("rules/spells.json", typeof(SpellsDocument)),
        ("rules/experience.json", typeof(ExperienceDocument)),
        ("rules/levelStats.json", typeof(LevelStatsDocument)),
        ("rules/turnUndead.json", typeof(TurnUndeadDocument)),
        ("rules/aiSteps.json", typeof(AiStepsDocument)),
        ("rules/randomItems.json", typeof(RandomItemsDocument)),
        ("rules/temple.json", typeof(TempleDocument)),
        ("rules/combatMap.json", typeof(CombatMapDocument)),
    ];

    /// <summary>
    /// One shared SourceRef is set as Source on every decoded document.
    /// </summary>
    static readonly SourceRef StartExe = new() { Container = "START.EXE" };

    public static PorRulesSet Read(ModuleResolver modules)
    {
        // A file that does not exist gives null. A file whose JSON deserializes to null throws, so
        // an empty document never counts as present.
        T? Optional<T>(string path) where T : class =>
            modules.File(path) is {} p ? JsonSerializer.Deserialize<T>(File.ReadAllText(p), ModuleSchemas.Strict) ?? throw new RulesTablesException($"{p}: empty JSON") : null;
        return new PorRulesSet
        {
            Spells = Optional<SpellsDocument>("rules/spells.json"),
            Experience = Optional<ExperienceDocument>("rules/experience.json"),
            LevelStats = Optional<LevelStatsDocument>("rules/levelStats.json"),
            TurnUndead = Optional<TurnUndeadDocument>("rules/turnUndead.json"),
            AiSteps = Optional<AiStepsDocument>("rules/aiSteps.json"),
            RandomItems = Optional<RandomItemsDocument>("rules/randomItems.json"),
            Temple = Optional<TempleDocument>("rules/temple.json"),
            CombatMap = Optional<CombatMapDocument>("rules/combatMap.json"),
        };
    }

    public static (byte[] Ds, PorProgramOffsets Offsets) Load(ModuleResolver modules, byte[] ds, PorProgramOffsets o)
    {
        // The profile comes from the module manifest, not from the files, so the files are checked
        // against it below.
        PorRulesProfile profile = PorRulesProfiles.ForRules(modules.Main.Manifest.Rules);
        PorRulesSet set = Read(modules);
        // When no rules file exists, the original image and offsets are returned unchanged, as the
        // same instances.
        if (set.IsEmpty) return (ds, o); // no rules files: nothing to splice
        var present = set.Present().ToDictionary(p => p.File, p => p.Document);
        // Once any rules file exists, every file the profile requires must also exist; a partial
        // set is rejected with the full list of missing files.
        List<string> missing = [.. profile.RequiredFiles.Where(f => !present.ContainsKey(f))];
        if (missing.Count > 0)
            throw new RulesTablesException($"rules profile {profile.Name}: missing {string.Join(", ", missing)}");
        // Every decoded file claims its profile, so no file can smuggle the other
        // revision's offsets past the manifest.
        foreach (var (path, doc) in present)
            if (doc.Profile != profile.Name)
                throw new RulesTablesException($"{path}: profile '{doc.Profile}', the module's rules profile is '{profile.Name}'");
        // The files are complete and all name the module's profile, so they are encoded and
        // spliced.
        return Apply(ds, o, set);
    }

    /// <summary>
    /// Emit every rules document as JSON under the directory.
    /// Returns false when the tables cannot be decoded.
    /// </summary>
    public static bool Write(string outDir, PorProgramData program, string profile = "por-1.3")
    {
        // On failure nothing is written and false is returned. Decoding happens before any file is
        // created.
        PorRulesSet? set = Decode(program.Ds, program.Offsets, profile);
        if (set is null) return false;
        // Rules paths use forward slashes and are converted to the platform's separator under
        // outDir.
        foreach ((string file, IRulesDocument doc) in set.Present())
            ModuleJson.Write<object>(Path.Combine(outDir, file.Replace('/', Path.DirectorySeparatorChar)), doc);
        return true;
    }

}
