namespace GoldBox.Core.Game;

/// <summary>
/// The victory sequence: text panels, pictures and book animations. The DOS
/// version scales its animation loops by the game speed; the Amiga blits frames.
/// </summary>
public static class EndGame
{
    public const byte InterfaceState = 7;

    public const int AmigaColumn = 3;
    public const int AmigaRow = 3;

    public static readonly IReadOnlyList<int> AmigaBlocks = [2, 7, 8];
    public static readonly TimeSpan AmigaFrameTime = TimeSpan.FromSeconds(2);

    public static string FileName(int disk) => "FINAL" + disk.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// For speeds 0 to 10 this runs from 25 loops down to 0; speed 4 gives (10 - 4) * 5 = 30,
    /// halved to 15.
    /// </summary>
    public static int Loops(int gameSpeed) => (ushort)((10 - gameSpeed) * 5) >> 1;

    public static IReadOnlyList<EndGameStep> Steps(int partySize, int gameSpeed)
    {
        var loops = Loops(gameSpeed);
        var steps = new List<EndGameStep>
        {
            new EndGameClearText(),
            new EndGameLine(17, 0), new EndGameLine(17 + 1, 1),
            new EndGameLine(17 + 2, 2),
            new EndGamePicture(1, 1, 1), new EndGameAnimation(2, 3, 5, loops),
            new EndGamePicture(3, 1, 1),
        };
        // Each party member beyond the first adds one figure picture, at most three, so a party of
        // one goes straight to the second panel.
        if (partySize > 1) { steps.Add(new EndGamePicture(4, 1, 12)); }
        if (partySize > 2) { steps.Add(new EndGamePicture(5, 14, 10)); }
        if (partySize > 3) { steps.Add(new EndGamePicture(6, 1, 10)); }
        // --the second panel
        steps.Add(new EndGameClearText());
        // Text entries run on from the first panel (0-2 there, 3-8 here, 9-12 in the third),
        // always starting at row 17.
        for (var i = 0; i < 6; i++) { steps.Add(new EndGameLine(17 + i, 3 + i)); }
        steps.Add(new EndGameAnimation(7, 3, 1, loops));
        // --the third panel
        steps.Add(new EndGameClearText());
        for (var i = 0; i < 4; i++) { steps.Add(new EndGameLine(17 + i, 9 + i)); }
        // The closing animation plays once whatever the game speed.
        steps.Add(new EndGameAnimation(8, 3, 1, 1));
        steps.Add(new EndGamePause()); steps.Add(new EndGamePause()); steps.Add(new EndGamePause());
        return steps;
    }

    /// <summary>
    /// Speed 4 with delay 2 gives (4 + 3) * 2 = 14 before conversion to clock ticks; a higher speed
    /// number means longer frames.
    /// </summary>
    public static TimeSpan FrameTime(int gameSpeed, uint delay) =>
        DosClock.Ticks(DosClock.TicksAbove(((gameSpeed + 3) * delay)));

    /// <summary>The keypress window in the animation loop: 225 ms per game-speed step.</summary>
    public static TimeSpan Pause(int gameSpeed) => TimeSpan.FromMilliseconds(225 * gameSpeed);

    /// <summary>
    /// The Amiga's victory. It does not have the DOS picture ladder: no game
    /// settings, no pictures, no per-figure frame loops -- the block's frames
    /// are the canvas, one block per text panel.
    /// </summary>
    public static IReadOnlyList<EndGameStep> AmigaSteps()
    {
        var steps = new List<EndGameStep> { new EndGameClearText() };
        // The Amiga panels use the same text entries and rows as the DOS panels, so both tables
        // must change together.
        for (var i = 0; i < 3; i++) { steps.Add(new EndGameLine(17 + i, i)); }
        steps.Add(new EndGameFrames(2, 3, 3, false));
        steps.Add(new EndGameClearText());
        for (var i = 0; i < 6; i++) { steps.Add(new EndGameLine(17 + i, 3 + i)); }
        steps.Add(new EndGameFrames(7, 3, 3, false));
        steps.Add(new EndGameClearText());
        for (var i = 0; i < 4; i++) { steps.Add(new EndGameLine(17 + i, 9 + i)); }
        // Only the last block plays backwards; see FrameOrder.
        steps.Add(new EndGameFrames(8, 3, 3, true));
        return steps;
    }

    /// <summary>
    /// The order in which a frames step blits its frames: a backwards step runs
    /// from the last frame to the first.
    /// </summary>
    public static IEnumerable<int> FrameOrder(EndGameFrames step, int frames) =>
        step.Backwards ? Enumerable.Range(0, frames).Reverse() : Enumerable.Range(0, frames);
}
