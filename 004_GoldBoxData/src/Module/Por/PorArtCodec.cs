using System.Globalization;

namespace GoldBox.Data.Module.Por;

/// <summary>
///   <c>MAPGEN.DAX</c> / <c>MONA.DAX</c> / <c>FINT.DAX</c> / <c>GRAPHICS.DAX</c> handled as the artwork
///   they are: an indexed picture becomes a PNG, an animation sheet's frames get a directory of their own, and
///   everything a PNG cannot hold exactly (an origin, a CGA flag, a delay) rides in a sidecar right next to it.
/// </summary>
public static class PorArtCodec
{
    /// <summary>
    ///   Writes a block's files plus its sidecar: one PNG for a still, a directory for an animation sheet. A PNG is
    ///   only written when the block's decoded frames encode back to the same bytes; otherwise the sidecar keeps
    ///   the bytes and the PNG stays out. A block not tried as a picture (<paramref name="recognise"/>) is a
    ///   sidecar with its raw bytes and no PNG.
    /// </summary>
    public static bool Write(string moduleRoot, string variant, string name, int id, byte[] block, bool recognise)
    {
        var (shown, at) = ArtDocument.SplitName(name);
        var rel = ArtDocument.PathOf(variant, shown, at, id);
        var source = new SourceRef { Container = name + ".DAX", Block = id };

        // Only a block that decodes and re-encodes to identical bytes takes this path, so unedited
        // PNGs plus the sidecar rebuild it byte for byte.
        if (recognise && TryFrames(block) is var (frames, animation))
        {
            // Delay is kept only for animation frames. Items counts the stacked images the reader
            // needs to split each PNG back apart.
            var doc = new ArtDocument
            {
                Animation = animation,
                Frames = frames.Select(f => new ArtFrame
                {
                    Width = f.Width, Height = f.Height, Items = f.Items.Count, X = f.X, Y = f.Y,
                    Delay = animation ? f.Delay : null, Cga = f.Cga,
                }).ToList(),
                Source = source,
            };

            for (var i = 0; i < frames.Count; i++)
            {
                var frame = frames[i];
                // Frames with no items or a zero size get no PNG. ReadFrames applies the same test
                // and rebuilds their items zero-filled, so both tests must stay alike.
                if (frame.Items.Count == 0 || frame.Width == 0 || frame.Height == 0) continue;
                var sheet = frame.Items.SelectMany(x => x).ToArray();
                var png = FramePath(rel, animation, i);
                var file = Path.Combine(moduleRoot, png.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // A frame's items are stacked top to bottom in one PNG. Three 16×8 items give a
                // 16×24 image, with item n starting at byte n×128.
                File.WriteAllBytes(file, IndexedPng.Encode(frame.Width, frame.Height * frame.Items.Count, sheet, IndexedPng.EgaPalette));
            }

            ModuleJson.Write(Path.Combine(moduleRoot, (rel + ".json").Replace('/', Path.DirectorySeparatorChar)), doc);
            return true;
        }

        // Raw bytes and no Frames, so Block hands the bytes back untouched.
        ModuleJson.Write(Path.Combine(moduleRoot, (rel + ".json").Replace('/', Path.DirectorySeparatorChar)), new ArtDocument { Raw = block, Source = source });
        return false;
    }

    /// <summary>
    ///   The module-relative path of one frame's PNG: the file itself for a still, <c>rel/N.png</c> for frame
    ///   <c>N</c> of a sheet.
    /// </summary>
    public static string FramePath(string rel, bool animation, int frame)
        => animation ? rel + "/" + frame.ToString(CultureInfo.InvariantCulture) + ".png"
                     : rel + ".png";

    /// <summary>
    ///   The block as its decoded frames, and whether it is an animation: <c>null</c> for something that is not
    ///   that kind of picture at all, <b>or</b> one that decodes but does not round-trip to the same bytes —
    ///   either way the caller keeps the bytes verbatim in the sidecar.
    /// </summary>
    private static (IReadOnlyList<Dax.DaxPicture> Frames, bool Animation)? TryFrames(byte[] block)
    {
        try
        {
            var animation = Dax.DaxPicture.IsAnimation(block);
            var frames = Dax.DaxPicture.DecodeFrames(block);
            // The whole encoding must equal the block, using the same encoder Block picks on the
            // way back. A still is rebuilt from frames[0] alone.
            return (animation ? Dax.DaxPicture.EncodeAnimation(frames) : frames[0].Encode()).SequenceEqual(block)
                ? (frames, animation)
                : null;
        }
        catch (Dax.DaxFormatException) { return null; }
    }

    /// <summary>
    ///   Reads one artwork member's frames back from disk. <paramref name="jsonPath"/> is the sidecar's own file,
    ///   so the PNGs are found by dropping its extension — one for a still, a directory for a sheet.
    /// </summary>
    public static IReadOnlyList<Dax.DaxPicture>? ReadFrames(ArtDocument doc, string jsonPath)
    {
        if (doc.Frames is null) return null;
        // Drops the last five characters without checking that they are ".json".
        var rel = jsonPath[..^".json".Length];
        var frames = new List<Dax.DaxPicture>(doc.Frames.Count);
        for (var i = 0; i < doc.Frames.Count; i++)
        {
            var info = doc.Frames[i];
            var items = new List<byte[]>(info.Items);
            if (info.Items > 0 && info.Width > 0 && info.Height > 0)
            {
                var (w, h, sheet) = IndexedPng.Decode(File.ReadAllBytes(FramePath(rel, doc.Animation, i)));
                // The PNG must match the sidecar's size exactly, or the item slices below would
                // misalign.
                if (w != info.Width || h != info.Height * info.Items)
                    throw new FormatException($"{jsonPath}: frame {i} PNG is {w}×{h}, the sidecar says {info.Width}×{info.Height}×{info.Items}");
                for (var n = 0; n < info.Items; n++)
                    items.Add(sheet.AsSpan(n * info.Width * info.Height, info.Width * info.Height).ToArray());
            }
            else
            {
                for (var n = 0; n < info.Items; n++) items.Add(new byte[info.Width * info.Height]);
            }
            frames.Add(Dax.DaxPicture.Create(info.Width, info.Height, info.X, info.Y, items, info.Cga, info.Delay));
        }
        return frames;
    }

    /// <summary>
    ///   The block's bytes: the untouched ones for a block that was kept raw, otherwise freshly encoded from the
    ///   sidecar and its PNGs.
    /// </summary>
    public static byte[] Block(ArtDocument doc, string jsonPath)
    {
        // Raw wins over Frames when a sidecar carries both.
        if (doc.Raw is { } raw) return raw;

        var frames = ReadFrames(doc, jsonPath)!;
        return doc.Animation ? Dax.DaxPicture.EncodeAnimation(frames) : frames[0].Encode();
    }
}
