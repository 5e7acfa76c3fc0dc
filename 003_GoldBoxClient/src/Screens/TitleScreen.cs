using GoldBox.Client.Input;
using GoldBox.Core.Explore;
using GoldBox.Data.Dax;
using GoldBox.Data.Por;

namespace GoldBox.Client.Screens;

/// <summary>
/// The title picture shown before the game. Any key, button or click
/// continues. Presentation only: the game world underneath is untouched.
/// </summary>
public sealed class TitleScreen(PorArtImage title, int paletteBase, IScreenHost host) : IScreen
{
    private bool _done;

    /// <summary>Any click continues, same as any key.</summary>
    public GameAction? MapClick(ScreenClick click)
    {
        Leave();
        // No action is passed on.
        return null;
    }

    public void Update(ActionInput input)
    {
        // any new input, or any click, leaves the title
        if (input.NewInput.HasValue || input.Clicks.Count > 0) { Leave(); }
    }

    private void Leave()
    {
        // A click reaches Leave through both MapClick and Update; the flag keeps the host from
        // being popped twice.
        if (_done) { return; }
        _done = true;
        host.Pop();
    }

    public void Draw(IndexedFrame f, ActionInput input) => Paint(f, title, paletteBase);

    /// <summary>Copies the first frame's picture into the frame, clipped to it,
    /// with its colours shifted by the palette base.</summary>
    public static void Paint(IndexedFrame f, PorArtImage title, int b)
    {
        f.Clear((byte)b); // the area outside a smaller picture takes the base colour

        var pic = title.Frames[0];
        var px = pic.Items[0]; // whole-screen picture: one tile

        for (var y = 0; y < pic.Height && y < f.Height; y++)
        {
            for (var x = 0; x < pic.Width && x < f.Width; x++)
            {
                // Pixels are stored row by row, and each colour is shifted by b, so with b = 16
                // index 3 becomes 19.
                f[x, y] = (byte)(b + px[y * pic.Width + x]);
            }
        }
    }
}
