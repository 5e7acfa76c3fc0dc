/*
 * Pool of Radiance Amiga art is moved into a module and checked against the originals here. Import
 * finds the `program` file and the data directory through Locate, then reads the palette tables
 * first. It decodes each known `.dax` block and writes only the blocks that Frames accepts, as PNG
 * plus JSON. It then adds what it can find of the icon pairs, overland tables, sound, intro
 * screens, both fonts and the frame pieces, and tallies everything in a report. Check repeats the
 * same discovery and rebuilds each block from the module JSON with Block, comparing byte for byte.
 * Both methods share the static tables Files, LeftOut, IconPairReaders and DosIconPairs and the
 * same Frames test, so blocks that Import drops are not reported as missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using GoldBox.Core.Explore;
using GoldBox.Core.Sound;
using GoldBox.Data.Dax;
using GoldBox.Data.Por;

namespace GoldBox.Data.Module.Por;

/// <summary>
/// Reading and checking the Amiga art of Pool of Radiance: the <c>*.dax</c> pictures, the palette tables, icon
/// colours, overland tables and sound held in <c>program</c>, the <c>intro</c> title screen and panels, and the two
/// disk fonts. A picture block is kept only when it re-encodes to exactly its original bytes.
/// </summary>
public static class PorAmigaArt {
  /// <summary>
  /// The variant name used in every art path this class writes, and the value BestDefaults gives
  /// every category.
  /// </summary>
  public const string Variant = "amiga";
  /// <summary>
  /// Index of the DATA hunk that Palettes reads. It needs at least 160 bytes, which is five tables
  /// of 32 bytes, each holding 16 two-byte colours.
  /// </summary>
  public const int PaletteHunk = 23;
  public const int PaletteTables = 5;
  /// <summary>
  /// Written as PackedTiles for tiled files and passed to JoinTiles by Block. This matches the rule
  /// in Frames that a tiled frame is exactly two tiles wide.
  /// </summary>
  private const int PackedPerItem = 2;
  public const int IconPairsHunk = 31;
  /// <summary>
  /// IconPairs reads 6 bytes starting one byte after this offset, so the hunk must hold at least
  /// IconPairsAt + 7 bytes.
  /// </summary>
  public const int IconPairsAt = 8462;
  public const string IntroContainer = "intro";
  public const int TitleId = 1;
  public const int FirstPanelId = 2;
  public const int PanelCount = 8;
  public const string TitleCategory = "title";

  /// <summary>
  /// Maps a DOS colour index to the Amiga pen used for it. Indexes 2 to 5 and anything outside 0 to
  /// 15 give null. For example, 0 maps to pen 4 and 8 maps to pen 12.
  /// </summary>
  public static byte? BackdropPen(byte dosColour) => dosColour switch {
    0 => 4,
    15 => 15,
    12 => 6,
    11 => 11,
    13 => 7,
    10 => 10,
    9 => 9,
    14 => 8,
    8 => 12,
    7 => 14,
    6 => 5,
    1 => 1,
    _ => null,
  };

  /// <summary>The six icon colour pairs in <c>program</c>, or null when the hunk or any of its readers is not as expected.</summary>
  public static byte[] IconPairs(byte[] program) {
    // Hunk type 1002 is an Amiga DATA hunk and 1001 is a CODE hunk.
    IReadOnlyList<AmigaHunk> hunks = AmigaHunks.Parse(program);
    if (hunks.Count <= IconPairsHunk || hunks[IconPairsHunk] is not { Type: 1002, DataOffset: int data, Size: >= IconPairsAt + 7 })
      return null;
    // The exact bytes that each code site in IconPairReaders must hold before the pair bytes are
    // trusted.
    ReadOnlySpan<byte> reader = [0x41, 0xF9, 0x00, 0x00, 0x21, 0x0E];
    // All three reader sites must exist, lie inside their hunk and match the pattern. Any failure
    // returns null rather than guessed bytes.
    foreach ((int hunk, int at) in IconPairReaders) {
      if (hunks.Count <= hunk || hunks[hunk] is not { Type: 1001, DataOffset: int code } readerHunk
          || at + reader.Length > readerHunk.Size
          || !program.AsSpan(code + at, reader.Length).SequenceEqual(reader))
        return null;
    }
    // Skips the byte at IconPairsAt and copies the six pair bytes that follow it.
    return program.AsSpan(data + IconPairsAt + 1, 6).ToArray();
  }

  /// <summary>
  /// Maps an EGA colour index to an Amiga pen. The map is many-to-one: 4 and 5 both give 6, and 12
  /// and 13 both give 7. Inputs outside 0 to 15 give null.
  /// </summary>
  public static byte? IconPen(int ega) => ega switch {
    0 => 0,
    1 => 1,
    2 => 2,
    3 => 3,
    4 => 6,
    5 => 6,
    6 => 5,
    7 => 14,
    8 => 4,
    9 => 9,
    10 => 10,
    11 => 11,
    12 => 7,
    13 => 7,
    14 => 8,
    15 => 15,
    _ => null,
  };

  /// <summary>
  /// Finds the pen from 1 to 15 whose RGB in table3 has the smallest squared distance to (r, g, b).
  /// Pen 0 is never chosen. table3 must hold at least 48 bytes.
  /// </summary>
  public static byte NearestIconPen(ReadOnlySpan<byte> table3, byte r, byte g, byte b) {
    int best = 1;
    int bestDistance = int.MaxValue;
    for (int pen = 1; pen < 16; pen++) {
      int dr = table3[3 * pen] - r;
      int dg = table3[3 * pen + 1] - g;
      int db = table3[3 * pen + 2] - b;
      int distance = dr * dr + dg * dg + db * db;
      // The strict comparison keeps the lower pen on a tie. If nothing is closer than
      // int.MaxValue, the starting pen 1 is returned.
      if (distance < bestDistance) {
        bestDistance = distance;
        best = pen;
      }
    }
    return (byte)best;
  }

  /// <summary>
  /// A pair agrees when its two nibbles are IconPen(d) and IconPen(d + 8) in either order, where d
  /// is the DOS colour for that pair. For d = 1 these are pens 1 and 9, so both 0x91 and 0x19
  /// agree. The input must be exactly six bytes long.
  /// </summary>
  public static bool IconPairsAgree(ReadOnlySpan<byte> pairs) {
    if (pairs.Length != DosIconPairs.Length)
      return false;
    for (int i = 0; i < pairs.Length; i++) {
      int low = pairs[i] & 15;
      int high = pairs[i] >> 4;
      byte? first = IconPen(DosIconPairs[i]);
      byte? second = IconPen(DosIconPairs[i] + 8);
      if (!(first == low && second == high) && !(first == high && second == low))
        return false;
    }
    return true;
  }

  /// <summary>
  /// Maps each DOS colour byte nibble by nibble through IconPen, then packs the result in the same
  /// nibble order as its pair byte. For example, with pair 0x91 and DOS colour 0x2C, the low nibble
  /// 12 gives 7 and the high nibble 2 gives 2. The pair's low nibble 1 equals IconPen(1), so the
  /// order is kept and the result is 0x27.
  /// </summary>
  public static byte[] AmigaIconColours(ReadOnlySpan<byte> dosColours, ReadOnlySpan<byte> pairs) {
    // Returns null unless at least six DOS colours are given and the pairs agree. Only the first
    // six DOS colours are read.
    if (dosColours.Length < DosIconPairs.Length || !IconPairsAgree(pairs))
      return null;
    byte[] colours = new byte[pairs.Length];
    for (int i = 0; i < pairs.Length; i++) {
      byte? low = IconPen(dosColours[i] & 15);
      byte? high = IconPen(dosColours[i] >> 4);
      if (low is null || high is null)
        return null;
      bool inOrder = (pairs[i] & 15) == IconPen(DosIconPairs[i]);
      colours[i] = inOrder ? (byte)(high.Value << 4 | low.Value) : (byte)(low.Value << 4 | high.Value);
    }
    return colours;
  }

  /// <summary>
  /// Builds a 16-entry pen remap that starts as the identity. Each pair's two pens are then
  /// redirected to the matching nibbles of the Amiga colour. For pair 0x91 and colour 0x27, map[1]
  /// becomes 7 and map[9] becomes 2. A later pair overwrites an earlier one if they share a pen.
  /// </summary>
  public static byte[] IconColourMap(ReadOnlySpan<byte> amigaColours, ReadOnlySpan<byte> pairs) {
    byte[] map = new byte[16];
    for (int i = 0; i < 16; i++)
      map[i] = (byte)i;
    for (int i = 0; i < pairs.Length && i < amigaColours.Length; i++) {
      map[pairs[i] & 15] = (byte)(amigaColours[i] & 15);
      map[pairs[i] >> 4] = (byte)(amigaColours[i] >> 4);
    }
    return map;
  }

  /// <summary>
  /// The intro, both font containers and the frame are named before the table lookup. Other names
  /// are lowercased to match the case-sensitive Files keys, and unknown names give null.
  /// </summary>
  public static string Category(string container) {
    if (container.Equals(IntroContainer, StringComparison.OrdinalIgnoreCase))
      return TitleCategory;
    if (container.Equals("protect", StringComparison.OrdinalIgnoreCase))
      return "font";
    if (container.Equals("poolrad", StringComparison.OrdinalIgnoreCase))
      return "font";
    if (container.Equals("frame", StringComparison.OrdinalIgnoreCase))
      return "frame";
    return Files.TryGetValue(container.ToLowerInvariant(), out var file) ? file.Category : null;
  }

  /// <summary>
  /// Returns every distinct category of the picture files plus "title" and "font", in ordinal
  /// order, each mapped to the Amiga variant.
  /// </summary>
  public static Dictionary<string, string> BestDefaults() =>
      Files.Values.Select(f => f.Category).Append(TitleCategory).Append("font").Distinct()
          .Order(StringComparer.Ordinal).ToDictionary(c => c, _ => Variant);

  /// <summary>
  /// Block 2 of `final` uses table 4 instead of the file's usual 3. A container that is not in
  /// Files throws KeyNotFoundException from the dictionary indexer.
  /// </summary>
  public static int TableFor(string container, int id) =>
      container == "final" && id == 2 ? 4 : Files[container].Table;

  /// <summary>
  /// Searches up to three folder levels deep, ignoring case. When a name occurs more than once, the
  /// first path in ordinal order wins. The data directory is the folder that holds `pic.dax`, and a
  /// missing file throws FileNotFoundException.
  /// </summary>
  public static (string Program, string DataDir) Locate(string amigaDir) {
    List<string> files = Directory.EnumerateFiles(amigaDir, "*", new EnumerationOptions {
      RecurseSubdirectories = true, MaxRecursionDepth = 3, MatchCasing = MatchCasing.CaseInsensitive,
    }).ToList();
    string program = files.Where(p => Path.GetFileName(p).Equals("program", StringComparison.OrdinalIgnoreCase))
        .Order(StringComparer.Ordinal).FirstOrDefault()
        ?? throw new FileNotFoundException(amigaDir + ": no Amiga 'program' file (disk A of Pool of Radiance)");
    string pic = files.Where(p => Path.GetFileName(p).Equals("pic.dax", StringComparison.OrdinalIgnoreCase))
        .Order(StringComparer.Ordinal).FirstOrDefault()
        ?? throw new FileNotFoundException(amigaDir + ": no Amiga 'pic.dax' (disk B of Pool of Radiance)");
    return (program, Path.GetDirectoryName(pic));
  }

  /// <summary>
  /// Uses the same search as Locate but returns null when no `intro` file exists, since the intro
  /// is optional.
  /// </summary>
  public static string LocateIntro(string amigaDir) {
    IEnumerable<string> files = Directory.EnumerateFiles(amigaDir, "*", new EnumerationOptions {
      RecurseSubdirectories = true, MaxRecursionDepth = 3, MatchCasing = MatchCasing.CaseInsensitive,
    });
    return files.Where(p => Path.GetFileName(p).Equals(IntroContainer, StringComparison.OrdinalIgnoreCase))
        .Order(StringComparer.Ordinal).FirstOrDefault();
  }

  /// <summary>
  /// Lists every file an import would read, with duplicates removed and paths in ordinal order. The
  /// font entries appear only when the program's setup can be read and the font file is found.
  /// </summary>
  public static IReadOnlyList<string> InputFiles(string amigaDir) {
    (string program, string dataDir) = Locate(amigaDir);
    List<string> files = new() { program };
    files.AddRange(DataFiles(dataDir).Values);
    string intro = LocateIntro(amigaDir);
    if (intro != null)
      files.Add(intro);
    if (LocateRuneFont(amigaDir, File.ReadAllBytes(program)) is { } rune)
      files.Add(rune.Path);
    if (LocateTextFont(amigaDir, File.ReadAllBytes(program)) is { } text)
      files.Add(text.Path);
    return [.. files.Distinct().Order(StringComparer.Ordinal)];
  }

  /// <summary>
  /// Returns null when the program's rune setup cannot be read or the font it names cannot be
  /// found.
  /// </summary>
  public static (string Path, PorAmigaRunes.Setup Setup)? LocateRuneFont(string amigaDir, byte[] program) {
    PorAmigaRunes.Setup setup = PorAmigaRunes.Read(program);
    string path = setup is null ? null : PorAmigaRunes.LocateFont(amigaDir, setup.FontName, setup.YSize);
    return path is null ? null : (path, setup);
  }

  /// <summary>
  /// The text font setup is read from the program, but the file is found with the same locator the
  /// rune font uses.
  /// </summary>
  public static (string Path, PorAmigaText.Setup Setup)? LocateTextFont(string amigaDir, byte[] program) {
    PorAmigaText.Setup setup = PorAmigaText.Read(program);
    string path = setup is null ? null : PorAmigaRunes.LocateFont(amigaDir, setup.FontName, setup.YSize);
    return path is null ? null : (path, setup);
  }

  /// <summary>
  /// Null when the disk font fails to parse with DaxFormatException; other exceptions still
  /// propagate.
  /// </summary>
  public static byte[][] TextFontCells(string fontPath) {
    try {
      return PorAmigaText.Cells(AmigaDiskFont.Parse(File.ReadAllBytes(fontPath)));
    } catch (DaxFormatException) {
      return null;
    }
  }

  /// <summary>
  /// Pairs the rune cells, drawn with the setup's pen, with the setup's interface RGB. Returns null
  /// if the cells cannot be built or the font does not parse.
  /// </summary>
  public static (byte[][] Cells, byte[] Rgb)? RuneFont(string fontPath, PorAmigaRunes.Setup setup) {
    try {
      byte[][] cells = PorAmigaRunes.Cells(AmigaDiskFont.Parse(File.ReadAllBytes(fontPath)), setup.Pen);
      return cells is null ? null : (cells, setup.InterfaceRgb);
    } catch (DaxFormatException) {
      return null;
    }
  }

  /// <summary>
  /// Reads five 16-colour tables at 32-byte steps from the start of the data hunk, widening each
  /// 12-bit colour to 24 bits. Throws when the hunk is absent, not DATA or too small.
  /// </summary>
  public static byte[][] Palettes(byte[] program) {
    IReadOnlyList<AmigaHunk> hunks = AmigaHunks.Parse(program);
    if (hunks.Count <= PaletteHunk || hunks[PaletteHunk] is not { Type: 1002, DataOffset: int at, Size: >= 160 })
      throw new DaxFormatException($"'program' has no DATA hunk #{PaletteHunk} with the palette tables: not Amiga Pool of Radiance v1.0");
    return Enumerable.Range(0, PaletteTables).Select(k => AmigaHunks.Rgb12To24(program.AsSpan(at + 32 * k), 16)).ToArray();
  }

  /// <summary>
  /// Looks only at the top level of the folder. Names are lowercased and the `.dax` extension is
  /// stripped; only names listed in Files are kept. The ordinal sort fixes the order in which
  /// Import and Check process files.
  /// </summary>
  public static SortedDictionary<string, string> DataFiles(string dataDir) {
    SortedDictionary<string, string> files = new(StringComparer.Ordinal);
    foreach (string path in Directory.EnumerateFiles(dataDir)) {
      string name = Path.GetFileName(path).ToLowerInvariant();
      if (name.EndsWith(".dax", StringComparison.Ordinal) && Files.ContainsKey(name[..^4]))
        files[name[..^4]] = path;
    }
    return files;
  }

  public static PorAmigaReport Import(string amigaDir, string moduleRoot) {
    (string programPath, string dataDir) = Locate(amigaDir);
    byte[] program = File.ReadAllBytes(programPath);
    // The palettes are read before anything is written, so a wrong `program` fails before the
    // module is touched.
    byte[][] palettes = Palettes(program);
    PorAmigaReport report = new();
    report.Inputs.Add(new ModuleInput { File = "amiga/program", Sha256 = Sha256(program) });
    foreach ((string name, string path) in DataFiles(dataDir)) {
      byte[] bytes = File.ReadAllBytes(path);
      report.Inputs.Add(new ModuleInput { File = "amiga/" + name + ".dax", Sha256 = Sha256(bytes) });
      AmigaDaxFile dax = new(bytes, path);
      foreach (AmigaDaxEntry entry in dax.Entries) {
        // LeftOut blocks are logged as skipped and never written.
        if (LeftOut.Contains((name, entry.Id))) {
          report.Skipped.Add($"{name} {entry.Id}");
          continue;
        }
        // A block that fails to decode, or that does not re-encode to the same bytes, is logged as
        // not a picture.
        if (Frames(dax.Decode(entry), name) is not { } frames) {
          report.NotPictures.Add($"{name} {entry.Id}");
          continue;
        }
        // The palette table chosen here is applied to the PNG and also recorded in the JSON.
        Write(moduleRoot, name, entry.Id, frames.Pictures, frames.Animation, palettes[TableFor(name, entry.Id)],
            TableFor(name, entry.Id), Files[name].TileWidth);
        report.Pictures++;
      }
    }

    byte[] pairs = IconPairs(program);
    // Icon colours are written only when the pairs were found and all agree with the DOS colours.
    if (pairs != null && IconPairsAgree(pairs)) {
      ModuleJson.Write(Path.Combine(moduleRoot, "art/amiga/icon-colours.json".Replace('/', Path.DirectorySeparatorChar)),
          new AmigaIconColoursDocument {
            Pairs = pairs.Select(b => (int)b).ToArray(),
            Source = new SourceRef { Container = "program", Block = IconPairsHunk },
          });
      report.IconColours = true;
    }

    // The overland tables and sound are optional; each is written only when the program yields
    // them.
    AmigaOverlandRecoveryTables overland = PorAmigaOverlandRecovery.Read(program);
    if (overland is not null) {
      ModuleJson.Write(Path.Combine(moduleRoot, "art/amiga/overland-recovery.json".Replace('/', Path.DirectorySeparatorChar)),
          AmigaOverlandRecoveryDocument.From(overland));
      report.OverlandRecovery = true;
    }

    AmigaSoundImage sound = PorAmigaSound.Read(program);
    if (sound is not null) {
      ModuleJson.Write(Path.Combine(moduleRoot, "audio/amiga/sound.json".Replace('/', Path.DirectorySeparatorChar)),
          AmigaSoundDocument.From(sound));
      report.Sound = true;
    }

    string intro = LocateIntro(amigaDir);
    // Without an intro file, no title or panels are written and the report flags stay at their
    // defaults.
    if (intro != null) {
      byte[] introBytes = File.ReadAllBytes(intro);
      report.Inputs.Add(new ModuleInput { File = "amiga/intro", Sha256 = Sha256(introBytes) });
      (byte[] title, byte[] titleRgb) = AmigaIntro.Title(introBytes);
      // The title is a single 320×200 picture with its own RGB and no palette table number.
      Write(moduleRoot, IntroContainer, TitleId, [DaxPicture.Create(320, 200, 0, 0, [title], null, null)], false, titleRgb, null, 0);
      report.Title = true;
      // Panels take consecutive ids from 2 in the order PanelScreens yields them. IntroPanels
      // records how many there were.
      int id = FirstPanelId;
      foreach (var (_, panel, panelRgb) in AmigaIntro.PanelScreens(introBytes))
        Write(moduleRoot, IntroContainer, id++, [DaxPicture.Create(320, 200, 0, 0, [panel], null, null)], false, panelRgb, null, 0);
      report.IntroPanels = id - FirstPanelId;
    }

    // The rune font is stored as one 8×8 picture, id 8, whose items are the glyph cells.
    if (LocateRuneFont(amigaDir, program) is { } rune && RuneFont(rune.Path, rune.Setup) is { } runeFont) {
      report.Inputs.Add(new ModuleInput {
        File = $"amiga/fonts/protect/{rune.Setup.YSize}", Sha256 = Sha256(File.ReadAllBytes(rune.Path)),
      });
      Write(moduleRoot, "protect", 8, [DaxPicture.Create(8, 8, 0, 0, runeFont.Cells, null, null)], false, runeFont.Rgb, null, 0);
      report.RuneFont = true;
    }

    if (LocateTextFont(amigaDir, program) is { } text && TextFontCells(text.Path) is { } textCells) {
      report.Inputs.Add(new ModuleInput {
        File = $"amiga/fonts/poolrad/{text.Setup.YSize}", Sha256 = Sha256(File.ReadAllBytes(text.Path)),
      });
      // When the call sites cannot be read, CallPens and Strings are left null in the JSON.
      PorAmigaText.Calls calls = PorAmigaText.ReadCalls(program);
      Write(moduleRoot, "poolrad", 8, [DaxPicture.Create(8, 8, 0, 0, textCells, null, null)], false, text.Setup.InterfaceRgb, null, 0);
      ModuleJson.Write(Path.Combine(moduleRoot, "art/amiga/text-pens.json".Replace('/', Path.DirectorySeparatorChar)),
          new AmigaTextPensDocument {
            Pens = text.Setup.Pens,
            Highlight = text.Setup.Highlight,
            Row24 = text.Setup.Row24,
            CallPens = calls is null ? null : new Dictionary<string, int>(calls.Pens),
            Strings = calls is null ? null : new Dictionary<string, string>(calls.Strings),
            Source = new SourceRef { Container = "program" },
          });
      report.TextFont = true;
    }

    (int Width, int Height, byte[] Pixels)[] pieces = PorAmigaFrame.Read(program);
    // Frame pieces get ids from 1 and all use palette table 3.
    if (pieces != null) {
      for (int i = 0; i < pieces.Length; i++)
        Write(moduleRoot, "frame", 1 + i,
            [DaxPicture.Create(pieces[i].Width, pieces[i].Height, 0, 0, [pieces[i].Pixels], null, null)],
            false, palettes[3], 3, 0);
      report.Frame = true;
    }
    return report;
  }

  /// <summary>
  /// The block's pictures, or null when it is not a picture or does not re-encode to the same bytes; tiled files
  /// are cut into their tiles.
  /// </summary>
  private static (IReadOnlyList<DaxPicture> Pictures, bool Animation)? Frames(byte[] block, string container) {
    // Exceptions from AmigaPicture that are DaxFormatException make the block count as not a
    // picture instead of stopping the import.
    try {
      bool animation = AmigaPicture.IsAnimation(block);
      IReadOnlyList<DaxPicture> frames = AmigaPicture.DecodeFrames(block);
      // A non-animation block must rebuild from its first frame alone; an animation is re-encoded
      // as a whole.
      byte[] rebuilt = animation ? AmigaPicture.EncodeAnimation(frames) : AmigaPicture.Encode(frames[0]);
      // Any difference from the source bytes drops the block, so every kept picture can be rebuilt
      // exactly.
      if (!rebuilt.AsSpan().SequenceEqual(block))
        return null;
      int tileWidth = Files[container].TileWidth;
      if (tileWidth == 0)
        return (frames, animation);
      // Every frame of a tiled file must be exactly two tiles wide: 16 pixels for `8x8d`, and 48
      // for the combat grounds with 24-pixel tiles.
      if (frames.Any(f => f.Width != 2 * tileWidth))
        return null;
      IReadOnlyList<DaxPicture> tiles = [.. frames.Select(f => AmigaPicture.SplitTiles(f, tileWidth))];
      return (tiles, animation);
    } catch (DaxFormatException) {
      return null;
    }
  }

  /// <summary>
  /// Writes one PNG per non-empty frame and a single JSON that describes every frame, under the
  /// path built from the variant, container and id.
  /// </summary>
  private static void Write(string moduleRoot, string container, int id, IReadOnlyList<DaxPicture> frames, bool animation,
      byte[] palette, int? table, int tileWidth) {
    // Converts the forward-slash relative paths into platform paths under the module root.
    string Full(string relative) => Path.Combine(moduleRoot, relative.Replace('/', Path.DirectorySeparatorChar));

    string stem = ArtDocument.PathOf(Variant, container, 0, id);
    for (int i = 0; i < frames.Count; i++) {
      DaxPicture frame = frames[i];
      // Empty frames get no PNG, but they still appear in the JSON frame list.
      if (frame.Items.Count == 0 || frame.Width == 0 || frame.Height == 0)
        continue;
      string png = Full(PorArtCodec.FramePath(stem, animation, i));
      Directory.CreateDirectory(Path.GetDirectoryName(png));
      // A frame's items are stacked vertically in one PNG. For example, an 8×8 font with N cells
      // becomes an image 8 pixels wide and 8N tall.
      File.WriteAllBytes(png, IndexedPng.Encode(frame.Width, frame.Height * frame.Items.Count,
          frame.Items.SelectMany(x => x).ToArray(), palette));
    }
    string json = Full(stem + ".json");
    // Delay is kept only for animations. PackedTiles is set only for tiled files. The source name
    // follows the container kind: `intro` as is, fonts with `.font`, the frame as `program`, and
    // the rest with `.dax`.
    ArtDocument doc = new() {
      Animation = animation,
      Frames = frames.Select(f => new ArtFrame {
        Width = f.Width, Height = f.Height, Items = f.Items.Count, X = f.X, Y = f.Y,
        Delay = animation ? f.Delay : null,
      }).ToList(),
      PackedTiles = tileWidth <= 0 ? null : PackedPerItem,
      PaletteTable = table,
      Source = new SourceRef {
        Container = container == IntroContainer ? container
            : container is "protect" or "poolrad" ? container + ".font"
            : container == "frame" ? "program"
            : container + ".dax",
        Block = id,
      },
    };
    ModuleJson.Write(json, doc);
  }

  /// <summary>
  /// The inverse of Write for `.dax` pictures: it reads the frames back, rejoins the tiles when
  /// PackedTiles is set, and re-encodes. A document that holds no picture throws FormatException.
  /// </summary>
  public static byte[] Block(ArtDocument doc, string jsonPath) {
    IReadOnlyList<DaxPicture> frames = PorArtCodec.ReadFrames(doc, jsonPath)
        ?? throw new FormatException(jsonPath + ": an Amiga art document must be a picture");
    if (doc.PackedTiles is int per)
      frames = [.. frames.Select(f => AmigaPicture.JoinTiles(f, per))];
    return doc.Animation ? AmigaPicture.EncodeAnimation(frames) : AmigaPicture.Encode(frames[0]);
  }

  public static RoundTripReport Check(string amigaDir, PorModule module) {
    RoundTripReport report = new();
    foreach ((string name, string path) in DataFiles(Locate(amigaDir).DataDir)) {
      AmigaDaxFile dax = AmigaDaxFile.Open(path);
      foreach (AmigaDaxEntry entry in dax.Entries) {
        // LeftOut blocks are neither counted nor compared.
        if (LeftOut.Contains((name, entry.Id)))
          continue;
        byte[] original = dax.Decode(entry);
        string json = module.Modules.Main.File(ArtDocument.PathOf(Variant, name, 0, entry.Id) + ".json");
        // Every remaining block is counted, whether or not it is a picture.
        report.Count("AMIGA ART");
        if (json == null) {
          // A missing JSON is a mismatch only when Frames would have accepted the block, which is
          // exactly the rule Import used to write it.
          if (Frames(original, name).HasValue)
            report.Mismatches.Add($"amiga {name} block {entry.Id}: missing in the module");
        } else {
          byte[] rebuilt = Block(ModuleJson.Read<ArtDocument>(json), json);
          if (!rebuilt.AsSpan().SequenceEqual(original))
            report.Mismatches.Add($"amiga {name} block {entry.Id}: {rebuilt.Length} bytes rebuilt, {original.Length} original");
        }
      }
    }

    string programPath = Locate(amigaDir).Program;
    byte[] pairs = IconPairs(File.ReadAllBytes(programPath));
    // Icon colours are checked only when the program yields pairs that agree, the same condition
    // Import uses to write them.
    if (pairs != null && IconPairsAgree(pairs)) {
      report.Count("AMIGA ICON COLOURS");
      byte[] kept = module.AmigaIconPairs();
      if (kept == null || !kept.AsSpan().SequenceEqual(pairs))
        report.Mismatches.Add("amiga icon colours: missing in the module or not the program's bytes");
    }

    AmigaOverlandRecoveryTables overland = PorAmigaOverlandRecovery.Read(File.ReadAllBytes(programPath));
    if (overland is not null) {
      report.Count("AMIGA OVERLAND RECOVERY");
      AmigaOverlandRecoveryTables kept = module.AmigaOverlandRecovery();
      if (kept is null || !Same(kept, overland))
        report.Mismatches.Add("amiga overland recovery: missing in the module or not the program's tables");
    }

    if (LocateRuneFont(amigaDir, File.ReadAllBytes(programPath)) is { } rune && RuneFont(rune.Path, rune.Setup) is { } runeFont) {
      report.Count("AMIGA RUNE FONT");
      // The module must hold one Amiga frame for `protect` block 8. Its items must equal the cells
      // one by one, and its palette must start with the font's RGB.
      PorArtImage runeImage = module.Art("protect", 8, PorArtChoice.Amiga);
      if (runeImage is null || runeImage.Variant != Variant || runeImage.Frames is not [var runePicture])
        report.Mismatches.Add("amiga rune font: missing in the module");
      else if (runePicture.Items.Count != runeFont.Cells.Length
          || !runePicture.Items.Select((px, i) => px.AsSpan().SequenceEqual(runeFont.Cells[i])).All(same => same)
          || !runeImage.PaletteRgb.AsSpan(0, runeFont.Rgb.Length).SequenceEqual(runeFont.Rgb))
        report.Mismatches.Add("amiga rune font: cells or colours differ from the font file and the program");
    }

    if (LocateTextFont(amigaDir, File.ReadAllBytes(programPath)) is { } text && TextFontCells(text.Path) is { } textCells) {
      report.Count("AMIGA TEXT FONT");
      PorArtImage textImage = module.Art("poolrad", 8, PorArtChoice.Amiga);
      if (textImage is null || textImage.Variant != Variant || textImage.Frames is not [var textPicture])
        report.Mismatches.Add("amiga text font: missing in the module");
      else if (textPicture.Items.Count != textCells.Length
          || !textPicture.Items.Select((px, i) => px.AsSpan().SequenceEqual(textCells[i])).All(same => same)
          || !textImage.PaletteRgb.AsSpan(0, text.Setup.InterfaceRgb.Length).SequenceEqual(text.Setup.InterfaceRgb))
        report.Mismatches.Add("amiga text font: cells or colours differ from the font file and the program");

      // The pens, the highlight and the row-24 values must all be present and equal to the
      // program's setup.
      int[] pens = module.AmigaTextPens();
      if (pens == null || !pens.AsSpan().SequenceEqual(text.Setup.Pens)
          || module.AmigaTextHighlight() is not { } highlight || !highlight.AsSpan().SequenceEqual(text.Setup.Highlight)
          || module.AmigaRow24() is not { } row24 || !row24.AsSpan().SequenceEqual(text.Setup.Row24))
        report.Mismatches.Add("amiga text pens: missing in the module or not the program's");

      // Every call-site pen and string in the program must appear in the module with the same
      // value; extra keys in the module are not a mismatch. Strings are compared only when the
      // pens match.
      PorAmigaText.Calls calls = PorAmigaText.ReadCalls(File.ReadAllBytes(programPath));
      if (calls is not null) {
        IReadOnlyDictionary<string, int> callPens = module.AmigaCallPens();
        bool same = callPens != null && calls.Pens.All(kv => callPens.TryGetValue(kv.Key, out int pen) && pen == kv.Value);
        if (same) {
          IReadOnlyDictionary<string, string> strings = module.AmigaStrings();
          same = strings != null && calls.Strings.All(kv => strings.TryGetValue(kv.Key, out string value) && value == kv.Value);
        }
        if (!same)
          report.Mismatches.Add("amiga call-site pens or strings: missing in the module or not the program's");
      }
    }

    (int Width, int Height, byte[] Pixels)[] pieces = PorAmigaFrame.Read(File.ReadAllBytes(programPath));
    // Each frame piece must be a single-frame, single-item Amiga picture with the same size and
    // pixels. Its palette is not compared.
    if (pieces != null) {
      report.Count("AMIGA FRAME");
      for (int i = 0; i < pieces.Length; i++) {
        PorArtImage image = module.Art("frame", 1 + i, PorArtChoice.Amiga);
        if (image is null || image.Variant != Variant || image.Frames is not [{ Items: [var pixels] } picture]
            || picture.Width != pieces[i].Width || picture.Height != pieces[i].Height
            || !pixels.AsSpan().SequenceEqual(pieces[i].Pixels))
          report.Mismatches.Add($"amiga frame piece {i}: missing in the module or not the program's image");
      }
    }

    string intro = LocateIntro(amigaDir);
    if (intro != null) {
      // The title's pixels and full palette must both equal what the intro file yields.
      report.Count("AMIGA TITLE");
      (byte[] title, byte[] titleRgb) = AmigaIntro.Title(File.ReadAllBytes(intro));
      PorArtImage titleImage = module.Art(IntroContainer, TitleId, PorArtChoice.Amiga);
      if (titleImage is null || titleImage.Variant != Variant || titleImage.Frames is not [{ Items: [var titlePixels] }])
        report.Mismatches.Add("amiga intro title: missing in the module");
      else if (!titlePixels.AsSpan().SequenceEqual(title) || !titleImage.PaletteRgb.AsSpan().SequenceEqual(titleRgb))
        report.Mismatches.Add("amiga intro title: pixels or palette differ from the intro file");

      // The id advances even after a mismatch, so panel numbers stay in step with the ids Import
      // gave them.
      int id = FirstPanelId;
      foreach (var (_, panel, panelRgb) in AmigaIntro.PanelScreens(File.ReadAllBytes(intro))) {
        report.Count("AMIGA INTRO PANEL");
        PorArtImage panelImage = module.Art(IntroContainer, id, PorArtChoice.Amiga);
        if (panelImage is null || panelImage.Variant != Variant || panelImage.Frames is not [{ Items: [var panelPixels] }])
          report.Mismatches.Add($"amiga intro panel {id}: missing in the module");
        else if (!panelPixels.AsSpan().SequenceEqual(panel) || !panelImage.PaletteRgb.AsSpan().SequenceEqual(panelRgb))
          report.Mismatches.Add($"amiga intro panel {id}: pixels or palette differ from the intro file");
        id++;
      }
    }
    return report;
  }

  /// <summary>
  /// Lowercase hex SHA-256, recorded for each input in the report.
  /// </summary>
  private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

  /// <summary>
  /// Tables are equal only when every list and both bounds match.
  /// </summary>
  private static bool Same(AmigaOverlandRecoveryTables a, AmigaOverlandRecoveryTables b) =>
      a.ListA.SequenceEqual(b.ListA) && a.ListB.SequenceEqual(b.ListB) && a.Map.SequenceEqual(b.Map)
      && a.First == b.First && a.Last == b.Last
      && a.Pan.SequenceEqual(b.Pan) && a.High.SequenceEqual(b.High) && a.Low.SequenceEqual(b.Low);

  /// <summary>Each picture file: its palette table, the tile width it packs (0 for none) and its category.</summary>
  private static readonly Dictionary<string, (int Table, int TileWidth, string Category)> Files = new(StringComparer.Ordinal) {
    ["pic"] = (4, 0, "picture"),
    ["final"] = (3, 0, "picture"),
    ["head"] = (2, 0, "portrait"),
    ["body"] = (2, 0, "portrait"),
    ["sprit"] = (3, 0, "sprite"),
    ["8x8d"] = (3, 8, "wall"),
    ["cpic"] = (0, 0, "icon"),
    ["chead"] = (0, 0, "icon"),
    ["cbody"] = (0, 0, "icon"),
    ["comspr"] = (0, 0, "icon"),
    ["icon"] = (2, 0, "icon"),
    ["sqrpaci"] = (0, 24, "combatGround"),
    ["bacpac"] = (0, 24, "combatGround"),
    ["dungcom"] = (0, 24, "combatGround"),
    ["randcom"] = (0, 24, "combatGround"),
    ["wildcom"] = (0, 24, "combatGround"),
  };

  /// <summary>
  /// Blocks that are never imported and never checked.
  /// </summary>
  private static readonly HashSet<(string, int)> LeftOut = new() {
    ("sprit", 1),
    ("sprit", 9),
    ("sprit", 120),
  };

  /// <summary>
  /// The hunk index and byte offset of each code site that IconPairs checks against its byte
  /// pattern.
  /// </summary>
  private static readonly (int Hunk, int At)[] IconPairReaders = [(16, 982), (10, 2728), (10, 14870)];

  /// <summary>
  /// The DOS colour for each of the six icon pairs. Each pair's two pens come from d and d + 8.
  /// </summary>
  public static readonly int[] DosIconPairs = [1, 2, 3, 4, 6, 7];
}
