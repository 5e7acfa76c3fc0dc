/*
 * Turns the game's indexed frame into a texture. FrameScalers maps stored scaling words to
 * FrameScaling, places a frame in the view, and can enlarge it with Scale2x or Scale3x edge rules
 * that work on palette indices, not colours. FrameTexture owns a texture and an RGBA buffer sized
 * for the current factor and rebuilds both when the factor changes. It then runs the scaler into a
 * byte buffer, looks each index up in a palette or the EGA table, and uploads the result. Fit and
 * Fill have factor 1, so they only change Place and Filtered.
 */
using GoldBox.Core.Explore;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace GoldBox.Client;

public enum FrameScaling { Original, Scale2x, Scale3x, Fit, Fill }

public static class FrameScalers
{
    public static string Word(FrameScaling s) => s.ToString().ToLowerInvariant();
    /// <summary>
    /// Case-insensitive; IsDefined turns a number that names no member into null.
    /// </summary>
    public static FrameScaling? Parse(string word) =>
        Enum.TryParse(word, true, out FrameScaling s) && Enum.IsDefined(s) ? s : null;
    public static string Label(FrameScaling s) => s.ToString().ToUpperInvariant();

    public static int Factor(FrameScaling s) => s switch { FrameScaling.Scale2x => 2, FrameScaling.Scale3x => 3, _ => 1 };

    public static bool Filtered(FrameScaling s) => s != FrameScaling.Original && s != FrameScaling.Fill;

    // where a frame goes and how large it is, given the view and the image in pixels
    public static (int X, int Y, int Width, int Height) Place(FrameScaling s, int viewWidth, int viewHeight, int width, int height)
    {
        if (s == FrameScaling.Original)
        {
            // Original scales by whole numbers only, at least 1; a 320x200 frame in a 1000x700
            // view scales by 3 to 960x600 at (20,50).
            var scale = Math.Max(1, Math.Min(viewWidth / width, viewHeight / height));
            int w = width * scale, h = height * scale;
            return ((viewWidth - w) / 2, (viewHeight - h) / 2, w, h);
        }
        // The other modes keep the aspect ratio, and multiplying in long avoids overflow; for
        // 320x200 in 1000x700, 200000 <= 224000, so the width fills and the height is 625 at y 37.
        if ((long)viewWidth * height <= (long)viewHeight * width)
        {
            int w = Math.Max(1, viewWidth), h = Math.Max(1, (int)((long)viewWidth * height / width));
            return ((viewWidth - w) / 2, (viewHeight - h) / 2, w, h);
        }
        else
        {
            // Height-limited case: the width follows from the view height and the frame is centred
            // horizontally.
            int w = Math.Max(1, (int)((long)viewHeight * width / height)), h = Math.Max(1, viewHeight);
            return ((viewWidth - w) / 2, (viewHeight - h) / 2, w, h);
        }
    }

    // Scale2x: each pixel becomes a 2x2 block whose corners take a neighbour's colour where two edges meet
    public static void Scale2x(ReadOnlySpan<byte> src, int width, int height, Span<byte> dst)
    {
        // stride is a destination row, and each source row fills two destination rows, so source
        // row y starts at 2*y*stride.
        int stride = width * 2;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var i = src[y * width + x];
                // Neighbours above, below, left and right clamp at the border, where the pixel
                // stands in for a missing neighbour.
                var a = src[Math.Max(0, y - 1) * width + x];
                var c = src[Math.Min(height - 1, y + 1) * width + x];
                var d = src[y * width + Math.Max(0, x - 1)];
                var f = src[y * width + Math.Min(width - 1, x + 1)];
                var e1 = i;
                var e2 = i;
                var e3 = i;
                var e4 = i;
                // Corners change only where both neighbour pairs differ, so flat areas and
                // straight lines stay plain blocks; left equal to above puts that colour in the
                // top-left corner.
                if (a != c && d != f)
                {
                    if (d == a) e1 = d;
                    if (a == f) e2 = f;
                    if (d == c) e3 = d;
                    if (c == f) e4 = f;
                }
                var o = 2 * y * stride + 2 * x;
                dst[o] = e1;
                dst[o + 1] = e2;
                dst[o + stride] = e3;
                dst[o + stride + 1] = e4;
            }
    }

    // Scale3x, the same rule over a 3x3 block
    public static void Scale3x(ReadOnlySpan<byte> src, int width, int height, Span<byte> dst)
    {
        int stride = width * 3;
        for (int y = 0; y < height; y++)
        {
            // Row offsets clamp at the top and bottom, as l and r do at the sides.
            int up = Math.Max(0, y - 1) * width, row = y * width, down = Math.Min(height - 1, y + 1) * width;
            for (int x = 0; x < width; x++)
            {
                int l = Math.Max(0, x - 1), r = Math.Min(width - 1, x + 1);
                var a = src[up + l]; var b = src[up + x]; var c = src[up + r];
                var d = src[row + l]; var e = src[row + x]; var f = src[row + r];
                var g = src[down + l]; var h = src[down + x]; var i = src[down + r];
                var e1 = e; var e2 = e; var e3 = e; var e4 = e; var e5 = e;
                var e6 = e; var e7 = e; var e8 = e; var e9 = e;
                // The centre e5 always keeps the pixel's own value; the other eight follow the
                // neighbour tests.
                if (b != h && d != f)
                {
                    if (d == b) e1 = d;
                    if ((d == b && e != c) || (b == f && e != a)) e2 = b;
                    if (b == f) e3 = f;
                    if ((d == b && e != g) || (d == h && e != a)) e4 = d;
                    if ((b == f && e != i) || (h == f && e != c)) e6 = f;
                    if (d == h) e7 = d;
                    if ((d == h && e != i) || (h == f && e != g)) e8 = h;
                    if (h == f) e9 = f;
                }
                // Each source pixel writes a 3x3 block whose rows are stride apart.
                int o = 3 * y * stride + 3 * x;
                dst[o] = e1; dst[o + 1] = e2; dst[o + 2] = e3;
                dst[o + stride] = e4; dst[o + stride + 1] = e5; dst[o + stride + 2] = e6;
                dst[o + 2 * stride] = e7; dst[o + 2 * stride + 1] = e8; dst[o + 2 * stride + 2] = e9;
            }
        }
    }

    // destination must be Factor(s)^2 times the source, which FrameTexture arranges for itself
    public static void Apply(FrameScaling s, ReadOnlySpan<byte> src, int width, int height, Span<byte> dst)
    {
        // Original, Fit and Fill have factor 1 and copy straight through, which needs dst at least
        // as long as src.
        switch (Factor(s))
        {
            case 2: Scale2x(src, width, height, dst); break;
            case 3: Scale3x(src, width, height, dst); break;
            default: src.CopyTo(dst); break;
        }
    }
}

// the game's indexed frame converted to RGBA and uploaded to a texture, scaled first where asked
public sealed class FrameTexture : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly int _width, _height;
    private Texture2D _texture;
    /// <summary>
    /// The texture and _rgba are always sized for _factor, which starts at 1 to match the
    /// constructor.
    /// </summary>
    private Color[] _rgba;
    /// <summary>
    /// Sized on the first use of a factor above 1.
    /// </summary>
    private byte[] _scaled = [];
    private int _factor = 1;

    public FrameTexture(GraphicsDevice device, int width, int height)
    {
        _device = device;
        (_width, _height) = (width, height);
        _texture = new Texture2D(device, width, height);
        _rgba = new Color[width * height];
    }

    public Texture2D Texture => _texture;

    /// <summary>
    /// The fallback when no palette is given, indexed by the low four bits of each pixel.
    /// </summary>
    public static readonly Color[] Ega =
    [
        new(0x00, 0x00, 0x00), new(0x00, 0x00, 0xAA), new(0x00, 0xAA, 0x00), new(0x00, 0xAA, 0xAA),
        new(0xAA, 0x00, 0x00), new(0xAA, 0x00, 0xAA), new(0xAA, 0x55, 0x00), new(0xAA, 0xAA, 0xAA),
        new(0x55, 0x55, 0x55), new(0x55, 0x55, 0xFF), new(0x55, 0xFF, 0x55), new(0x55, 0xFF, 0xFF),
        new(0xFF, 0x55, 0x55), new(0xFF, 0x55, 0xFF), new(0xFF, 0xFF, 0x55), new(0xFF, 0xFF, 0xFF),
    ];

    public void Upload(IndexedFrame frame, ScreenPalette? palette = null, FrameScaling scaling = FrameScaling.Original)
    {
        ReadOnlySpan<byte> pixels = frame.Pixels;
        var factor = FrameScalers.Factor(scaling);
        // A factor change disposes the old texture and replaces the texture and buffer before
        // anything is written; moving between two factor-1 modes keeps them.
        if (factor != _factor)
        {
            _texture.Dispose();
            _texture = new Texture2D(_device, _width * factor, _height * factor);
            _rgba = new Color[_width * _height * factor * factor];
            _factor = factor;
        }
        if (factor > 1)
        {
            // Resized only when the length differs; 320x200 at factor 2 needs 256000 bytes.
            if (_scaled.Length != _rgba.Length) _scaled = new byte[_rgba.Length];
            FrameScalers.Apply(scaling, pixels, _width, _height, _scaled);
            // From here pixels and _rgba have the same length.
            pixels = _scaled;
        }
        if (palette is null)
            for (int i = 0; i < pixels.Length; i++) _rgba[i] = Ega[pixels[i] & 0x0f];
        else
        {
            // Palette colours are indexed with the full byte, unlike the four-bit mask on the EGA
            // path.
            var colours = palette.Colours;
            for (int i = 0; i < pixels.Length; i++) _rgba[i] = colours[pixels[i]];
        }
        // Uploads the whole buffer, whose length equals the texture's pixel count because of the
        // sizing above.
        _texture.SetData(_rgba);
    }

    public void Dispose() => _texture.Dispose();
}
