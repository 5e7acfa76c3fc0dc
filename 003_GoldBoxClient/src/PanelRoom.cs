namespace GoldBox.Client;

/// <summary>Window sizing for side panels: a panel that appears gets room beside
/// the frame.</summary>
public static class PanelRoom
{
    /// <summary>Records which panels are shown and, when a new one appeared, gives
    /// the window width that fits the frame and every panel; <c>null</c> when
    /// nothing new appeared or the window is already wide enough.</summary>
    public static int? Widen(ref bool[] shown, IReadOnlyList<int> widths, int frameWidth,
        int scale, int windowWidth)
    {
        var appeared = false;
        var now = new bool[widths.Count];
        for (var i = 0; i < widths.Count; i++)
        {
            now[i] = widths[i] > 0;
            // An index past the old record counts as new, so a panel added to the list asks for
            // room.
            appeared |= now[i] && (i >= shown.Length || !shown[i]);
        }

        shown = now;
        if (!appeared) return null;

        // For a frame of 320 and panels of 160 and 80 at scale 3, this is 1680.
        var width = (frameWidth + widths.Sum()) * scale;
        return windowWidth < width ? width : null;
    }
}
