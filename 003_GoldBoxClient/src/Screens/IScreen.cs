using GoldBox.Client.Input;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Screens;

/// <summary>
/// One screen on the host's stack: the top one is told where the mouse points, turns clicks into
/// actions, reads the input and draws itself into the 320 by 200 frame every frame.
/// </summary>
public interface IScreen
{
    /// <summary>What a click on the frame means here: an action handed back as if pressed, or
    /// null where the screen took the click itself or it means nothing.</summary>
    GameAction? MapClick(ScreenClick click);

    /// <summary>Reads this frame's input.</summary>
    void Update(ActionInput input);

    /// <summary>Draws the screen into the frame, naming keys for the device last used.</summary>
    void Draw(IndexedFrame f, ActionInput input);

    /// <summary>The mouse rests on this frame pixel; a screen without controls under it ignores it.</summary>
    void Hover(int x, int y) { }
}
