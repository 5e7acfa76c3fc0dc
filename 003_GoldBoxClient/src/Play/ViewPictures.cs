using GoldBox.Core.Explore;
using GoldBox.Data.Dax;
using GoldBox.Data.Games;
using GoldBox.Data.Por;
using System.Linq;

namespace GoldBox.Client.Play;

/// <summary>Reference to a picture, portrait or sprite resource on a chosen disk.</summary>
public sealed record ViewPicture(
    ViewPictureKind Kind,
    int Id,
    int? Head,
    int Distance,
    int Disk)
{
    /// <summary>Overland rides the mounted-knight sprite, not the character's distance one.</summary>
    public bool OnOverland { get; init; }
}

/// <summary>Resolve a VMPIC / portrait / sprite reference against the disk chain to an image, and paint it.</summary>
public sealed class ViewPictures
{
    /// <summary>
    /// The port is Window pixels square. The head fills the top HeadRows rows and the body is drawn
    /// from row HeadRows down.
    /// </summary>
    public const int Window = 88, HeadRows = 40;
    public const int AmigaHeadX = 16;

    private readonly IGameContent _content;
    /// <summary>
    /// Keyed by kind, id, art choice and disk, with -1 as the disk for a search across disks.
    /// Misses are stored as null, so a missing resource is looked up once until UseArt clears the
    /// cache.
    /// </summary>
    private readonly Dictionary<(string, int, int, int), PorArtImage?> _cache = [];
    private PorArtChoice _choice;
    private Func<byte[], int>? _paletteBase;

    public ViewPictures(IGameContent content, PorArtChoice choice = PorArtChoice.Original, Func<byte[], int>? paletteBase = null)
    {
        _content = content;
        UseArt(choice, paletteBase);
    }

    public PorArtChoice Choice => _choice;

    /// <summary>The original graphics disposition needs the game's own run base; remixed art owns a full palette.</summary>
    public void UseArt(PorArtChoice choice, Func<byte[], int>? paletteBase)
    {
        lock (_cache)
        {
            // Remixed art needs a palette base to place its colours, so without one the choice
            // falls back to Original.
            _choice = paletteBase == null ? PorArtChoice.Original : choice;
            _paletteBase = paletteBase;
            // Misses are dropped too, so the next Find looks on disk again under the new art.
            _cache.Clear();
        }
    }

    public PorArtImage? Find(string kind, int id, int disk, PorArtChoice? choice = null, bool anyDisk = false)
    {
        var want = choice ?? _choice;
        lock (_cache)
        {
            var key = (kind, id, (int)want, anyDisk ? -1 : disk);
            if (_cache.TryGetValue(key, out var hit)) return hit;
            PorArtImage? found = null;
            if (_content != null)
            {
                // A disk from 1 to 8 without anyDisk is searched alone. Otherwise the given disk
                // comes first, then disks 1 to 8 in order. For example, disk 3 gives 3,1,2,3,…,8,
                // and disk 0 gives 1 to 8.
                IEnumerable<int> disks = !anyDisk && disk is >= 1 and <= 8 ? [disk] : new[] { disk }.Concat(Enumerable.Range(1, 8));
                foreach (var d in disks)
                {
                    if (d is < 1 or > 8) continue;
                    var file = $"{kind}{d}";
                    // Art is asked for only where the picture itself exists. The first disk that
                    // yields art wins, and a disk with the picture but no art falls through to the
                    // next.
                    if (_content.Picture(file, id) is not null && (found = _content.Art(file, id, want)) is not null) break;
                }
            }
            _cache[key] = found;
            return found;
        }
    }

    /// <summary>Whether any frame of this reference exists on disk (a dependent's art, say, may just not be shipped).</summary>
    public bool Exists(ViewPicture v)
    {
        // Existence is judged on Original art over every disk, whatever art is currently chosen.
        bool Any(string kind, int id) => Find(kind, id, v.Disk, PorArtChoice.Original, anyDisk: true) != null;
        return v.Kind switch
        {
            ViewPictureKind.Picture => Any("PIC", v.Id),
            ViewPictureKind.Portrait => Any("HEAD", v.Head ?? 0) && Any("BODY", v.Id),
            _ => Any("SPRIT", v.Id),
        };
    }

    /// <summary>Paint the art for a reference at (x,y); frame picks a PIC animation frame, and one out of range draws the first.</summary>
    public bool Draw(IndexedFrame f, int x, int y, ViewPicture v, int frame = 0)
    {
        switch (v.Kind)
        {
            case ViewPictureKind.Picture:
            {
                var img = Find("PIC", v.Id, v.Disk);
                if (img?.Frames is not [var first, ..]) return false;
                int baseIdx = Base(img);
                f.FillRect(x, y, Window, Window, (byte)baseIdx); // blank the port so a smaller frame never ghosts
                var pic = first;
                // Frames after the first are XOR deltas. Frame 0, a negative frame or one past the
                // end draws the first frame as it is.
                if (frame > 0 && frame < img.Frames.Count)
                    pic = Composed(pic, img.Frames[frame]);
                Blit(f, x, y, 0, 0, pic, baseIdx);
                return true;
            }
            case ViewPictureKind.Portrait:
            var head = Find("HEAD", v.Head ?? 0, v.Disk);
            var body = Find("BODY", v.Id, v.Disk);
            // Head and body must come from one art variant. If either is missing or they differ,
            // both are refetched as Original.
            if (head is null || body is null || head.Variant != body.Variant)
            {
                head = Find("HEAD", v.Head ?? 0, v.Disk, PorArtChoice.Original);
                body = Find("BODY", v.Id, v.Disk, PorArtChoice.Original);
            }
            if (head?.Frames is not [var head8, ..] || body?.Frames is not [var body8, ..]) return false;
            int baseP = Base(head);
            f.FillRect(x, y, Window, Window, (byte)baseP);
            // DOS heads are placed by their stored X, in 8-pixel columns. Other variants use a
            // fixed offset.
            int headX = head.Variant == "dos" ? head8.X * 8 : AmigaHeadX;
            Blit(f, x, y, headX, 0, head8, baseP, clipRows: HeadRows);
            Blit(f, x, y, body8.X * 8, HeadRows, body8, Base(body), clipRows: Window);
            return true;
        }
        return DrawSprite(f, x, y, v);
    }

    /// <summary>A venue portrait from separate head and body references; 255 stands for none.</summary>
    public bool DrawVenuePortrait(IndexedFrame f, int x, int y, int head, int body, int disk)
    {
        // With remixed art a venue portrait may come from any disk.
        bool Mixed() => _choice != PorArtChoice.Original;
        var ah = head == 255 ? null : Find("HEAD", head, disk, anyDisk: Mixed());
        var b = body == 255 ? null : Find("BODY", body, disk, anyDisk: Mixed());
        if (ah?.Frames is not [_, ..]) ah = null;
        if (b?.Frames is not [_, ..]) b = null;
        if (ah == null && b == null) return false;
        // The background uses the head's palette base, or the body's when there is no head.
        f.FillRect(x, y, Window, Window, (byte)Base(ah ?? b!));
        if (ah?.Frames is [var head8, ..])
            Blit(f, x, y, ah.Variant == "dos" ? head8.X * 8 : AmigaHeadX, 0, head8, Base(ah), clipRows: HeadRows);
        if (b?.Frames is [var body8, ..])
            Blit(f, x, y, body8.X * 8, HeadRows, body8, Base(b));
        return true;
    }

    private bool DrawSprite(IndexedFrame f, int x, int y, ViewPicture v)
    {
        if (v.Kind != ViewPictureKind.Sprite) return false;
        var img = Find("SPRIT", v.Id, v.Disk);
        if (img?.Frames is not [_, ..] frames) return false;
        // A DOS sprite at a distance at or past its frame count draws nothing but still reports
        // success. On overland the test uses frame 1.
        if (img.Variant == "dos" && (v.OnOverland ? 1 : v.Distance) >= frames.Count)
            return true; // beyond the distance the game prints no sprite: nothing to blit
        var p = frames[SpriteFrame(v.Distance, frames.Count, v.OnOverland)];
        Blit(f, x, y, p.X * 8, p.Y * 8, p, Base(img), transparent: true, blackenMagenta: img.Variant == "dos");
        return true;
    }

    /// <summary>Effective per-frame delays, one per frame — 0 where a frame carries no own delay.</summary>
    public IReadOnlyList<uint> Delays(ViewPicture v)
    {
        // A picture with one frame or none gives an empty list, because there is nothing to
        // animate.
        if (v.Kind != ViewPictureKind.Picture || Find("PIC", v.Id, v.Disk) is not { Frames.Count: > 1 } img)
            return [];
        var delays = new List<uint>();
        delays.AddRange(img.Frames.Select(p => p.Delay ?? 0));
        return delays;
    }

    /// <summary>An animation frame is stored as an XOR delta against the first frame; XOR the two to get the full frame.</summary>
    public static DaxPicture Composed(DaxPicture first, DaxPicture delta)
    {
        // When the two frames cannot be combined, the delta is returned as it stands.
        if (first.Items.Count == 0 || delta.Items.Count == 0 || first.Width != delta.Width || first.Height != delta.Height) return delta;
        var a = first.Items[0];
        var b = delta.Items[0];
        var combined = new byte[b.Length];
        for (int i = 0; i < combined.Length; i++)
            combined[i] = (byte)(a[i] ^ b[i]);
        // The result keeps the delta's position and delay.
        return DaxPicture.Create(delta.Width, delta.Height, delta.X, delta.Y, [combined], null, delta.Delay);
    }

    /// <summary>The distance picks the sprite frame, clamped to the frames the set has; on overland it is always frame 1.</summary>
    public static int SpriteFrame(int distance, int frames, bool onOverland = false)
        => Math.Clamp(onOverland ? 1 : distance, 0, Math.Max(0, frames - 1));

    private int Base(PorArtImage img)
        => img.Variant == "dos" || _paletteBase == null ? 0 : _paletteBase(img.PaletteRgb);

    public int RunBase(PorArtImage img) => Base(img);

    private static void Blit(IndexedFrame f, int x, int y, int dx, int dy, DaxPicture p, int b,
                            bool transparent = false, int clipRows = Window, bool blackenMagenta = false)
    {
        if (p.Items.Count == 0) return;
        var data = p.Items[0];
        for (int row = 0; row < p.Height && row < clipRows; row++)
            for (int col = 0; col < p.Width; col++)
            {
                byte idx = data[row * p.Width + col];
                int destX = dx + col, destY = dy + row;
                int sx = x + destX, sy = y + destY;
                // Transparency is tested on the raw index, so index 0 is skipped while 13 is drawn
                // black.
                if (transparent && idx == 0) continue;
                // The picture is clipped to the port first, then to the frame.
                if (destX < 0 || destY < 0 || destX >= Window || destY >= Window) continue;
                if (sx < 0 || sy < 0 || sx >= f.Width || sy >= f.Height) continue;
                if (blackenMagenta && idx == 13) idx = 0; // the sprite char-box is black
                f[sx, sy] = (byte)(b + idx);
            }
    }
}
