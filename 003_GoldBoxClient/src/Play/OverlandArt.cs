using GoldBox.Core.Explore;
using GoldBox.Data.Dax;
using GoldBox.Data.Games;
using GoldBox.Data.Por;

namespace GoldBox.Client.Play;

/// <summary>The overland's tile art: the DOS pictures by default, or the chosen
/// AMIGA set sheet by sheet where it has enough pictures, falling back to DOS.
/// The markers come from the chosen set by id where they are single 24x24
/// pictures.</summary>
public sealed class OverlandArt
{
    public OverlandArt(IGameContent? content) => _content = content;
    private readonly IGameContent? _content;
    /// <summary>
    /// Each half is either tile ids below 128 or 128 and up. A half whose DOS flag is set has no
    /// AMIGA key. Both can be unset where the chosen non-DOS art is not the AMIGA variant, and that
    /// half then gets no recovery repaint.
    /// </summary>
    private bool _lowDos, _highDos;
    private int? _lowAmiga, _highAmiga;

    /// <summary>The picture art the current choice draws from (empty until
    /// <see cref="UseArt"/>).</summary>
    public PorOverlandArt Art { get; private set; } = Empty;

    /// <summary>Whether recovery tables have been marked.</summary>
    public bool Recovered => _recovery != null;

    /// <summary>The DOS tile's pixels by id, for the recovery; null where that
    /// half is not drawn from the DOS art, or the tile is missing.</summary>
    public byte[]? DosTile(int t) => (t < 128 ? _lowDos : _highDos) ? Art.Tile(t)?.Pixels : null;

    /// <summary>The AMIGA recovery tables, null without the data.</summary>
    public AmigaOverlandRecoveryTables? AmigaRecovery => _content?.AmigaOverlandRecovery();

    /// <summary>An AMIGA sheet tile and the palette block its colours render
    /// through; null where that half is not drawn from the AMIGA art, or the tile
    /// is missing.</summary>
    public (byte[] Pixels, int Key)? AmigaTile(int t)
    {
        // The key is the palette block of that half's AMIGA sheet; null keeps the tile out of the
        // AMIGA repaint.
        if ((t < 128 ? _lowAmiga : _highAmiga) is not { } key) return null;
        return Art.Tile(t) is { } p ? (p.Pixels, key) : null;
    }

    /// <summary>Marks the tables the recovery repaints the tiles by.</summary>
    public void MarkRecovered(OverlandRecoveryTables tables) => _recovery = tables;
    private OverlandRecoveryTables? _recovery;

    /// <summary>Uses the chosen picture art: each sheet takes the AMIGA art unless
    /// it has fewer pictures than the DOS sheet, the markers the chosen set's by
    /// id where available; <paramref name="paletteBase"/> gives the palette block
    /// a picture's colours render through. Without it, or for the DOS choice, the
    /// DOS art is used whole.</summary>
    public void UseArt(PorArtChoice choice, Func<byte[], int>? paletteBase)
    {
        if (_content == null) { Art = Empty; return; }
        PorOverlandArt dos = PorOverlandArt.Load(_content);
        // Without a palette function no chosen picture can be rebased, so the DOS art is taken
        // whole and both halves count as DOS.
        if (choice == PorArtChoice.Dos || paletteBase == null)
        {
            Art = dos; _lowDos = _highDos = true; _lowAmiga = _highAmiga = null;
            Recolour();
            return;
        }
        // Each of these comes back empty unless its sheet is a single static 24x24 picture on a
        // nonzero block, and an empty sheet makes SameOrDos fall back.
        var lowA = Tiles("SQRPACI", 1, choice, paletteBase);
        var highA = Tiles("SQRPACI", 2, choice, paletteBase);
        var landA = Tiles("BACPAC", 1, choice, paletteBase);
        var lowD = PorOverlandArt.Tiles(_content.Picture("SQRPACI", 1));
        var highD = PorOverlandArt.Tiles(_content.Picture("SQRPACI", 2));
        var landD = PorOverlandArt.Tiles(_content.Picture("BACPAC", 1));
        var markers = new Dictionary<int, OverlandPicture>();
        foreach (int block in PorOverlandArt.MarkerBlocks)
        {
            // Only the first picture of a 24x24 ICON entry on a nonzero block is used. Anything
            // else takes the DOS marker, and a block with neither has no marker.
            if (Single("ICON", block, choice, paletteBase) is (var marker, var markerBase) && markerBase != 0
                && marker.Items is [var px, ..] && marker.Width == 24 && marker.Height == 24)
                markers[block] = Marker(px, markerBase);
            else if (dos.Marker(block) is { } m) markers[block] = m;
        }
        // SameOrDos keeps the chosen sheet cut to the DOS length. 130 chosen pictures against 128
        // DOS give the first 128; 100 against 128 give the DOS sheet.
        Art = new PorOverlandArt(PorOverlandArt.Sheets(SameOrDos(lowA, lowD), SameOrDos(highA, highD)),
            SameOrDos(landA, landD), markers);
        // This is the same comparison SameOrDos makes, so a half counts as DOS exactly when its
        // sheet fell back.
        _lowDos = lowA.Count < lowD.Count; _highDos = highA.Count < highD.Count;
        _lowAmiga = _lowDos ? null : AmigaBase("SQRPACI", 1, choice, paletteBase);
        _highAmiga = _highDos ? null : AmigaBase("SQRPACI", 2, choice, paletteBase);
        // This runs after every change of art, so marked tables also repaint the newly chosen
        // tiles.
        Recolour();
    }

    /// <summary>Repaints the tiles by the marked recovery tables: the DOS halves,
    /// and the AMIGA halves where there are AMIGA tables.</summary>
    private void Recolour()
    {
        OverlandRecoveryTables? tables = _recovery;
        if (tables == null) return;
        // DosTile and AmigaTile return null for halves drawn from the other art, so each pass
        // touches only its own tiles.
        OverlandRecovery.ApplyFinal(tables, DosTile);
        if (AmigaRecovery is { } amiga) AmigaOverlandRecovery.ApplyFinal(amiga, AmigaTile);
    }

    /// <summary>The palette block an AMIGA sheet's colours render through (none
    /// for a non-AMIGA art, or one that is not a single static frame).</summary>
    private int? AmigaBase(string file, int id, PorArtChoice choice, Func<byte[], int>? paletteBase)
        => _content?.Art(file, id, choice) is { Variant: "amiga" } art && art.Frames is [DaxPicture f]
            && f.Delay == null && paletteBase != null
            ? paletteBase(art.PaletteRgb) : null;

    /// <summary>The chosen sheet cut to the DOS sheet's length, or the DOS sheet
    /// where the chosen one has too few pictures.</summary>
    public static List<OverlandPicture> SameOrDos(List<OverlandPicture> chosen, List<OverlandPicture> dos)
        => chosen.Count < dos.Count ? dos : chosen.GetRange(0, dos.Count);

    /// <summary>A picture's pixels laid on <paramref name="paletteBase"/>'s block,
    /// colour 0 left transparent.</summary>
    public static OverlandPicture Marker(byte[] px, int paletteBase)
    {
        var colours = new byte[px.Length];
        var solid = new bool[px.Length];
        for (int i = 0; i < px.Length; i++)
            solid[i] = px[i] != 0;
        // Pixel 0 is not solid and keeps colour 0. Other pixels shift onto the block: base 32 and
        // pixel 5 give 37. The byte cast wraps a sum above 255.
        for (int i = 0; i < px.Length; i++)
            colours[i] = solid[i] ? (byte)(paletteBase + px[i]) : (byte)0;
        return new OverlandPicture(colours, solid);
    }

    /// <summary>A sheet's 24x24 pictures rebased onto their palette block, every
    /// pixel solid; empty unless the sheet is a single static 24x24 picture with a
    /// palette block.</summary>
    private List<OverlandPicture> Tiles(string file, int id, PorArtChoice choice, Func<byte[], int>? paletteBase)
    {
        // Block 0 is refused like a wrong size, so the caller falls back to the DOS sheet.
        if (Single(file, id, choice, paletteBase) is not ({ Width: 24, Height: 24 } pic, int paletteBase3) || paletteBase3 == 0)
            return [];
        // One all-true mask is shared by every tile of the sheet, so changing it changes them all.
        var all = new bool[pic.Width * pic.Height];
        Array.Fill(all, true);
        return [.. pic.Items.Select(px => new OverlandPicture(CombatArt.Rebase(px, paletteBase3, opaque: true), all))];
    }

    /// <summary>The one static frame of a non-DOS catalogue picture by id and the
    /// palette block its colours render through, or null.</summary>
    private (DaxPicture Pic, int PaletteBase)? Single(string file, int id, PorArtChoice choice, Func<byte[], int>? paletteBase)
        => _content?.Art(file, id, choice) is { Variant: not "dos" } art && art.Frames is [DaxPicture pic] && pic.Delay == null && paletteBase != null
            ? (pic, paletteBase(art.PaletteRgb)) : null;

    /// <summary>A sheet of no pictures with no markers — the fallback before the data is loaded.</summary>
    private static readonly PorOverlandArt Empty = new([], null, new Dictionary<int, OverlandPicture>());
}
