using GoldBox.Core.Explore;
using GoldBox.Data.Dax;
using GoldBox.Data.Games;

namespace GoldBox.Data.Por;

/// <summary>
/// One <b>wall set</b>: the piece table read from START.EXE, over the graphics read
/// from the WALLDEF/8X8D DAX files. The wall geometry itself is
/// <see cref="WallBuffer"/>'s; this supplies the bitmaps it draws.
/// </summary>
public sealed class PorViewArt
{
    /// <summary>The 8×8 text font is DAX block 201 of 8X8D1.DAX.</summary>
    public const int FontBlock = 201;

    /// <summary>8X8D1.DAX block 202: the area-map icons.</summary>
    public const int AreaMapBlock = 202;

    /// <summary>8X8D1.DAX block 203: the shared symbols loaded into slot 0.</summary>
    public const int CommonBlock = 203;

    /// <summary>The wall-piece tables read from START.EXE.</summary>
    public PorViewTables Program { get; }

    public GoldBox.Core.Explore.SymbolSet Symbols { get; }
    public TextFont Font { get; }

    public ViewLayout Layout => Program.Layout;

    private readonly object _sync = new();
    /// <summary>
    /// For each of the five symbol slots, the file and block last loaded into it. UseArt re-reads
    /// the slots from this, and an unset slot is never reloaded.
    /// </summary>
    private readonly (string File, int Id)?[] _blockSource = new (string, int)?[5];

    private PorViewArt(IGameContent dir, PorViewTables program, GoldBox.Core.Explore.SymbolSet symbols, TextFont font)
    {
        _dir = dir;
        Program = program;
        Symbols = symbols;
        Font = font;
    }

    /// <summary>The art version in use; DOS by default.</summary>
    public PorArtChoice Choice { get; private set; }

    /// <summary>The palette base the Amiga art's colours start at. Null for other art and for a caller without a palette.</summary>
    public int? BackdropBase { get; private set; }

    public List<string> Diagnostics { get; } = [];

    public static PorViewArt Load(IGameContent dir)
    {
        var program = (dir.Program() ?? throw new FileNotFoundException("START.EXE not in " + dir.Origin)).View
            ?? throw new FormatException("START.EXE: wall-piece table not found (not Pool of Radiance DOS?)");
        var wall = Tiles(dir, "8X8D1", CommonBlock);
        var map = Tiles(dir, "8X8D1", AreaMapBlock);
        var common = Tiles(dir, "8X8D1", 1);
        // Counts are in 8×8 tiles of 64 bytes: for example, a 4096-byte block gives 64 tiles.
        var symbols = GoldBox.Core.Explore.SymbolSet.FromCounts(wall.Length / 64, common.Length / 64);
        symbols.SetBlock(0, wall);
        symbols.SetBlock(4, map);
        var font = new TextFont(dir.ArtData("8X8D1", FontBlock)
            ?? throw new FormatException("8X8D1.DAX has no font block 201 in " + dir.Origin));
        var art = new PorViewArt(dir, program, symbols, font);
        // Slots 0 and 4 are recorded so a later UseArt reloads them with the chosen colours.
        art._blockSource[0] = ("8X8D1", CommonBlock);
        art._blockSource[4] = ("8X8D1", AreaMapBlock);
        return art;
    }

    private static byte[] Tiles(IGameContent dir, string file, int id) =>
        (dir.Picture(file, id) is { Count: 1 } pictures
            ? pictures[0]
            : throw new FormatException($"{file}.DAX has no picture block {id} in {dir.Origin}")).AsTiles();

    /// <summary>
    /// A DAX block's tiles (64 bytes each) with alternate art colours applied: each art
    /// colour index maps onto the palette registers starting at the base
    /// <paramref name="paletteBase"/> gives, and index 0 becomes colour 0x0D.
    /// The DOS art, or an alternate picture that isn't a single 8×8 frame covering all
    /// tiles, serves the file as it is.
    /// </summary>
    public static byte[] Tiles(IGameContent dir, string file, int id, PorArtChoice choice, Func<byte[], int>? paletteBase)
    {
        var tiles = Tiles(dir, file, id);
        // Any failed check serves the DOS tiles unchanged. The last check keeps the loop below
        // from indexing past the picture's tiles.
        if (choice is PorArtChoice.Dos || paletteBase is null
            || dir.Art(file, id, choice) is not { Variant: not "dos", Frames.Count: 1 } art
            || art.Frames![0] is not { Width: 8, Height: 8 } picture
            || picture.Items.Count * 64 < tiles.Length)
        {
            return tiles;
        }

        // Art index 3 over base 16 gives register 19. Index 0 always becomes 0x0D, whatever the
        // base.
        var @base = paletteBase(art.PaletteRgb);
        var result = new byte[tiles.Length];
        for (var i = 0; i < result.Length; i++)
        {
            // Byte i is byte i % 64 of tile i / 64.
            var art8 = picture.Items[i / 64][i % 64];
            result[i] = art8 == 0 ? (byte)0x0D : (byte)(@base + art8);
        }

        return result;
    }

    /// <summary>
    /// Sets the art version: re-reads every symbol slot from the block it was last
    /// loaded from, with the new version's colours.
    /// </summary>
    public void UseArt(PorArtChoice choice, Func<byte[], int>? paletteBase)
    {
        // UseArt and LoadWallSet both write the symbol slots, _blockSource and the colour
        // settings. The shared lock keeps one from loading with the other's half-set state.
        lock (_sync)
        {
            Choice = choice;
            _paletteBase = paletteBase;
            // The base comes from block 203's palette, and only when that art's variant is
            // "amiga".
            BackdropBase = choice is not PorArtChoice.Dos && paletteBase is not null && _dir.Art("8X8D1", CommonBlock, choice) is { Variant: "amiga" } c
                ? paletteBase(c.PaletteRgb)
                : null;
            for (var slot = 0; slot < 5; slot++)
            {
                if (_blockSource[slot] is { } source)
                {
                    // Choice and _paletteBase are set above, so every recorded slot gets the new
                    // version's colours.
                    Symbols.SetBlock(slot, Tiles(_dir, source.File, source.Id, Choice, _paletteBase));
                }
            }
        }
    }

    private readonly IGameContent _dir;
    private Func<byte[], int>? _paletteBase;
    /// <summary>The buffer a frame is drawn from.</summary>
    public WallBuffer Walls { get; } = new();

    /// <summary>Which wall set each slot holds.</summary>
    public WallSetCache WallCache { get; } = new();

    /// <summary>
    /// WALLDEF{<paramref name="disk"/>}.DAX block <paramref name="set"/>'s piece table
    /// into wall-buffer slots <paramref name="slot"/> and up, fetching those pieces'
    /// graphics from 8X8D{<paramref name="disk"/>}.DAX: a one-piece set's graphics are the
    /// block's own id; otherwise they are id*10+1 and up (block 0 counting as 10).
    /// A null set empties the slot.
    /// </summary>
    public void LoadWallSet(int disk, int slot, int? set)
    {
        lock (_sync)
        {
            LoadWallSetLocked(disk, slot, set);
        }
    }

    private void LoadWallSetLocked(int disk, int slot, int? set)
    {
        // Only the cache forgets the slot: its symbol graphics and recorded source stay as they
        // were.
        if (set is not { } s)
        {
            WallCache.Emptied(slot);
            return;
        }

        var data = _dir.ArtData($"WALLDEF{disk}", s);
        if (data is null)
        {
            // A missing block is noted in Diagnostics rather than thrown, and the slot keeps its
            // earlier contents.
            Diagnostics.Add($"WALLDEF{disk}.DAX has no block {s} for slot {slot}: slot left as it was");
            return;
        }

        var pieces = Walls.Load(slot, s, data, Symbols);
        WallCache.Loaded(slot, s, pieces);
        for (var k = 1; k <= pieces; k++)
        {
            // Set 3 with two pieces uses ids 31 and 32, and set 0 with two uses 101 and 102. A
            // one-piece set 3 uses id 3.
            var id = pieces == 1 ? s : (s == 0 ? 10 : s) * 10 + k;
            // A set's pieces fill consecutive slots from the given slot up.
            _blockSource[slot + k - 1] = ($"8X8D{disk}", id);
            Symbols.SetBlock(slot + k - 1, Tiles(_dir, $"8X8D{disk}", id, Choice, _paletteBase));
        }
    }
}
